/*
 * Plain data holder for one machine record: an integer key, optional integer codes tying it to a
 * group, vendor, asset, report type, cost center, type and work center, identifying number and
 * name, a status with its date, an hourly cost, notes and a link to one MachineData object.
 */
using System;
using System.Web;

namespace MdcWebApi.Data.Domain
{
    public class Machine
    {
        private MachineData machineDataVal;

        public Machine() { }

        public virtual int MachineId { get; set; }
        /// <summary>
        /// The setter only stores the reference and does not set MachineData.Machine in return, so
        /// linking both directions takes two assignments.
        /// </summary>
        public virtual MachineData MachineData
        {
            get { return machineDataVal; }
            set { 
                machineDataVal = value; 
            }
        }
        public virtual Nullable<int> Group { get; set; }
        public virtual Nullable<int> Vendor { get; set; }
        public virtual Nullable<int> Asset { get; set; }
        public virtual Nullable<int> MachineReportType { get; set; }
        public virtual Nullable<int> MachineCostCenter { get; set; }
        public virtual Nullable<int> MachineType { get; set; }
        public virtual Nullable<int> MachineWorkCenter { get; set; }
        public virtual string MachineNumber { get; set; }
        public virtual string MachineName { get; set; }
        public virtual Nullable<int> StatusCode { get; set; }
        public virtual Nullable<System.DateTime> StatusDate { get; set; }
        public virtual Nullable<double> CostPerHr { get; set; }
        public virtual Nullable<int> PredatorId { get; set; }
        public virtual string Notes { get; set; }
    }
}
