/*
 * Plain data holder for a job: id, number and name, planned and actual start and stop times, a
 * status code and free-text notes, with no logic of its own.
 */
using System;

namespace MdcWebApi.Data.Domain
{
    public class Job
    {
        public Job()
        {
        }

        public virtual int JobId
        {
            get; set;
        }

        public virtual string JobNumber
        {
            get; set;
        }

        public virtual string JobName
        {
            get; set;
        }

        /// <summary>
        /// The target pair and the actual pair are separate and each Nullable, so either pair can
        /// be unset independently of the other.
        /// </summary>
        public virtual Nullable<DateTime> TargetStart
        {
            get; set;
        }
        public virtual Nullable<DateTime> TargetStop
        {
            get; set;
        }

        public virtual Nullable<DateTime> ActualStart
        {
            get; set;
        }

        public virtual Nullable<DateTime> ActualStop
        {
            get; set;
        }

        public virtual Nullable<int> StatusCode
        {
            get; set;
        }

        public virtual string Notes
        {
            get; set;
        }
    }
}
