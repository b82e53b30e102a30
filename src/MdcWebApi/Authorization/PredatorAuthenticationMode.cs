namespace MdcWebApi.Authorization
{
    /// <summary>
    /// The values of the WebApiAuthMode setting of MdcWebApi.config.
    /// </summary>
    public static class PredatorAuthenticationMode
    {
        /// <summary>
        /// Changing a value here changes what MdcWebApi.config must hold.
        /// </summary>
        public const string NONE     = "none";
        public const string WINDOWS  = "windows";
        public const string PREDATOR = "predator";
    }
}
