/*
 * Holds an operation's id, number and name, the columns of the operation list query.
 */
namespace MdcWebApi.Models
{
    public class Operation
    {
        public int id { get; set; }
        public string number  { get; set; }
        public string name { get; set; }
    }
}
