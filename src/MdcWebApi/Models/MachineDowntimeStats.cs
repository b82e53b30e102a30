/*
 * Holds one downtime statistics row: a code with its total downtime hours and cost.
 */
namespace MdcWebApi.Models
{
    public class MachineDowntimeStats
    {
        public int downTimeCodeId { get; set;}
        public string downTimeCodeNumber { get; set;}
        public string downTimeCodeName { get; set;}
        public double downTime { get; set;}
        public double downTimeCost { get; set; }
    }
}
