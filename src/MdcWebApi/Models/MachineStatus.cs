/*
 * Holds a snapshot of one machine: identity, status code, status text and since text, seconds in
 * the status, the current user, part, job and operation, open user and machine downtime codes, and
 * good and scrapped counts. The downtime code fields are strings, while the status query returns
 * integer code ids for them.
 */
namespace MdcWebApi.Models
{
    public class MachineStatus
    {
        public int id { get; set; }
        public string number { get; set; }
        public string name { get; set; }
        public int statusCode { get; set; }
        public string status { get; set; }
        public string since { get; set; }
        /// <summary>
        /// Holds an int count of seconds, as DATEDIFF(SECOND, ...) yields it in the status query.
        /// </summary>
        public int statusSeconds { get; set; }
        public int userId { get; set; }
        public string userName { get; set; }
        public string firstName  { get; set; }
        public string lastName  { get; set; }
        public string partNumber  { get; set; }
        public string partName { get; set; }
        public string jobNumber  { get; set; }
        public string jobName { get; set; }
        public string operationNumber  { get; set; }
        public string operationName { get; set; }
        public string userDowntimeCode { get; set; }
        public string userDowntimeNumber { get; set; }
        public string userDowntimeName { get; set; }
        public string machineDowntimeCode { get; set; }
        public string machineDowntimeNumber { get; set; }
        public string machineDowntimeName { get; set; }
        public int goodParts { get; set; }
		public int scrappedParts { get; set; }
    }
}
