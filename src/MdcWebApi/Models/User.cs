/*
 * Holds a user's id, name and family and given names, as the user list query returns them.
 */
namespace MdcWebApi.Models
{
    public class User
    {
        public int id { get; set; }
        public string name { get; set; }
        public string lastName  { get; set; }
        public string firstName { get; set; }
    }
}
