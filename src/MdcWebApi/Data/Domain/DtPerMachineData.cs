/*
 * Plain data holder for one downtime record on a machine: its MachineData, downtime code id and
 * type, a number, and optional start-data id, start, stop and duration values, with no logic of
 * its own.
 */
using System;

namespace MdcWebApi.Data.Domain
{
    public class DtPerMachineData
    {
        public DtPerMachineData()
        {
        }

        public virtual int DtPerMachineDataId
        {
            get; set;
        }
        public virtual MachineData MachineData
        {
            get; set;
        }
        public virtual int DowntimeCodeId
        {
            get; set;
        }
        public virtual string DtNumber
        {
            get; set;
        }
        /// <summary>
        /// Every property from here down is Nullable, so a record may leave any of these values
        /// unset.
        /// </summary>
        public virtual Nullable<int> DtDataStartId
        {
            get; set;
        }
        public virtual Nullable<double> Duration
        {
            get; set;
        }
        public virtual Nullable<int> DowntimeTypeCode
        {
            get; set;
        }
        public virtual Nullable<DateTime> StartTime
        {
            get; set;
        }
        public virtual Nullable<DateTime> StopTime
        {
            get; set;
        }
    }
}
