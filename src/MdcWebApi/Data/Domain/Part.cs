/*
 * Plain data holder for one part: integer key, number and name, revision, model number, a Bprint
 * string and notes, all virtual.
 */
using System.Web;

namespace MdcWebApi.Data.Domain
{
    public class Part
    {
        public Part() { }

        public virtual int PartId { get; set; }
        public virtual string PartNumber { get; set; }
        public virtual string PartName { get; set; }
        public virtual string Rev { get; set; }
        public virtual string ModelNumber { get; set; }
        public virtual string Bprint { get; set; }
        public virtual string Notes { get; set; }
    }
}
