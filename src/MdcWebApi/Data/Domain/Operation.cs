/*
 * Plain data holder for one operation: integer key, number, name, revision string and notes.
 */
using System.Web;

namespace MdcWebApi.Data.Domain
{
    public class Operation
    {
        public Operation() {}

        public virtual int OpId { get; set; }
        public virtual string OpNumber { get; set; }
        public virtual string OpName { get; set; }
        public virtual string Rev { get; set; }
        public virtual string Notes { get; set; }
    }
}
