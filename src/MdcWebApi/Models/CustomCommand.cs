/*
 * Holds a custom command's id, number and name, the columns of the custom command query.
 */
namespace MdcWebApi.Models
{
    public class CustomCommand
    {
        public int id { get; set; }
        public string number  { get; set; }
        public string name { get; set; }
    }
}
