/*
 * Holds a user together with the permission codes that the authorization filter searches.
 */
namespace MdcWebApi.Models
{
    public class UserAuthorizations
    {
        public int id { get; set; }
        public string name { get; set; }
        public string authKey { get; set; }
        public int[] permissions { get; set; }
    }
}
