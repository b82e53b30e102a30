/*
 * Holds a machine summary that follows the machine list columns. statusDate is held as text.
 */
namespace MdcWebApi.Models
{
    public class Machine
    {
        public int id { get; set; }
        public string number  { get; set; }
        public string name { get; set; }
        public int statusCode { get; set; }
        public string statusDate { get; set; }
    }
}
