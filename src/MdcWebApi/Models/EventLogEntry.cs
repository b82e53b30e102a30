/*
 * Holds the command, machine, time code and PARAM1 values of an event log insert.
 */
namespace MdcWebApi.Models
{
    public class EventLogEntry
    {
        public int id { get; set; }
        public int commandId  { get; set; }
		public int machineId { get; set; }
		public int commandTimeCode { get; set; }
		public string param1  { get; set; }
    }
}
