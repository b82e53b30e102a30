/*
 * Holds hour totals per activity for a date range, which follow the productivity query's time and
 * downtime sums.
 */
namespace MdcWebApi.Models
{
    public class ProductivityStats
    {
        public double idleTime { get; set; }
        public double cycleTime { get; set; }
        public double setupTime { get; set; }
        public double plannedDownTime { get; set; }
        public double unplannedDownTime { get; set; }
        public double teardownTime { get; set; }
    }
}
