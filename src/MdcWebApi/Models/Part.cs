/*
 * Holds a part with its type name, the columns of the part list query.
 */
namespace MdcWebApi.Models
{
    public class Part
    {
        public int id { get; set; }
        public string number  { get; set; }
        public string name { get; set; }
        public string type { get; set; }
    }
}
