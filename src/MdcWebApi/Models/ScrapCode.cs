/*
 * Holds a scrap code's id, number and name, the columns of the scrap code query.
 */
namespace MdcWebApi.Models
{
    public class ScrapCode
    {
        public int id { get; set; }
        public string number  { get; set; }
        public string name { get; set; }
    }
}
