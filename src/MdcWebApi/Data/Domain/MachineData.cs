/*
 * Holds one machine-data record: the machine, job, user, part and operation it refers to, their
 * number strings, and start ids. It also carries chart, start and stop times, setup, teardown,
 * cycle and idle phases, part and cycle counts, shift end, status and a manual flag. Each phase is
 * kept as a start time plus an accumulated double.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace MdcWebApi.Data.Domain
{
    public class MachineData
    {
        private Machine machineVal;

        public MachineData() { }

        public virtual int MachineDataId { get; set; }

        /// <summary>
        /// Like Machine.MachineData, this setter only stores the reference; it never updates the
        /// other side of the pair.
        /// </summary>
        public virtual Machine Machine
        {
            get { return machineVal; }
            set { 
                machineVal = value; 
            }
        }

        public virtual Job Job { get; set; }
        public virtual User User { get; set; }
        public virtual Part Part { get; set; }
        public virtual Operation Operation { get; set; }
        public virtual Nullable<System.DateTime> ChartDate { get; set; }
        public virtual Nullable<System.DateTime> StartTime { get; set; }
        public virtual Nullable<System.DateTime> StopTime { get; set; }
        public virtual string JobNumber { get; set; }
        public virtual Nullable<int> JobDataStartId { get; set; }
        public virtual string UserName { get; set; }
        public virtual Nullable<int> LogonDataStartId { get; set; }
        public virtual string PartNumber { get; set; }
        public virtual Nullable<int> PartDataStartId { get; set; }
        public virtual string OpNumber { get; set; }
        public virtual Nullable<int> OpDataStartId { get; set; }
        /// <summary>
        /// In the statistics queries of OracleCommandTextProvider, a non-null phase start time
        /// counts as a running phase: the elapsed hours since it are added to the stored time.
        /// </summary>
        public virtual Nullable<System.DateTime> SetupStartTime { get; set; }
        public virtual Nullable<double> SetupTime { get; set; }
        public virtual Nullable<System.DateTime> TeardownStartTime { get; set; }
        public virtual Nullable<double> TeardownTime { get; set; }
        public virtual Nullable<System.DateTime> CycleStartTime { get; set; }
        public virtual Nullable<double> CycleTime { get; set; }
        public virtual Nullable<System.DateTime> IdleStartTime { get; set; }
        public virtual Nullable<double> IdleTime { get; set; }
        public virtual Nullable<int> GoodCount { get; set; }
        public virtual Nullable<int> ScrappedCount { get; set; }
        public virtual Nullable<int> FinishedCycles { get; set; }
        public virtual Nullable<int> UnfinishedCycles { get; set; }
        public virtual Nullable<System.DateTime> ShiftEnd { get; set; }
        public virtual Nullable<int> StatusCode { get; set; }
        /// <summary>
        /// Kept as an int rather than a bool; the statistics queries keep only records whose
        /// IS_MANUAL column is 0.
        /// </summary>
        public virtual Nullable<int> IsManual { get; set; }
        /// <summary>
        /// The constructor does not create this collection, so it stays null until something
        /// assigns it.
        /// </summary>
        public virtual ICollection<DtPerMachineData> DtPerMachineData { get; set; }
    }
}
