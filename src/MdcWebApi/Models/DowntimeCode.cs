/*
 * Holds a downtime code and its type. Types 0 and 1 are the DOWNTIME_TYPE_CODE values used in the
 * status query's machine and user downtime joins.
 */
namespace MdcWebApi.Models
{
    public class DowntimeCode
    {
		public const int CODE_TYPE_MACHINE = 0;
		public const int CODE_TYPE_USER = 1;
		public const int CODE_TYPE_BOTH = 2;
        public int id { get; set; }
        public string number  { get; set; }
        public string name { get; set; }
        public int type { get; set; }
    }
}
