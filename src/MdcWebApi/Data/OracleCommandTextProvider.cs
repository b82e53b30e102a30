/*
 * Supplies Oracle SQL text and small Oracle-specific helpers for the IDbCommandTextProvider
 * contract. Every query names its bind variables with a leading colon, and the caller must bind
 * each one that appears in the returned text. Several methods build text from a template by
 * replacing an @-token with a clause, or with an empty string, before returning. The reader
 * helpers turn nullable columns into plain values with a fallback.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using Oracle.ManagedDataAccess.Client;

namespace MdcWebApi.Data
{
    public class OracleCommandTextProvider: IDbCommandTextProvider
    {
        /// <summary>
        /// Lists every user sorted by name, returning only id, name and the two name parts, without
        /// the password.
        /// </summary>
        public string GetAllUsersText()
        {
            return
                @"SELECT u.USER_ID as user_id, u.USER_NAME as user_name, u.LAST_NAME as last_name, u.FIRST_NAME as first_name
            	    from T_SFC_USER u  
                    ORDER BY USER_NAME ASC";
        }

        /// <summary>
        /// ROWNUM = 1 limits the result to at most one row even if several users share the name; an
        /// unknown name yields no rows.
        /// </summary>
        public string GetUserText()
        {
            return
                @"SELECT u.USER_ID as user_id, u.USER_NAME as user_name, u.PASSWORD as password
            	    from T_SFC_USER u  
                    WHERE ROWNUM = 1 and u.USER_NAME = :UserName";
        }

        /// <summary>
        /// Collects object codes a user holds through the user groups it belongs to, joining group
        /// ACL entries by the group SID. Only users with STATUS_CODE 1, objects with APP_CODE 2 and
        /// ACL rows with PERMISSION_CODE 1 count. The same code can appear once per group that
        /// grants it.
        /// </summary>
        public string GetUserGroupAuthorizationsText()
        {
            return
                @"select T_SFC_OBJECT.OBJECT_CODE as object_code
						from T_SFC_ACL , T_SFC_USER_PER_USERGROUP , 
						T_SFC_USERGROUP, T_SFC_OBJECT, T_SFC_USER
					    where T_SFC_ACL.SID = T_SFC_USERGROUP.SID 
						and T_SFC_USER_PER_USERGROUP.USERGROUP_ID = T_SFC_USERGROUP.USERGROUP_ID 
						and T_SFC_USER_PER_USERGROUP.USER_ID = :UserId
                        and T_SFC_USER_PER_USERGROUP.USER_ID = T_SFC_USER.USER_ID
						and T_SFC_USER.STATUS_CODE = 1      -- Active users only
						and T_SFC_ACL.OBJECT_ID = T_SFC_OBJECT.OBJECT_ID 
						and T_SFC_OBJECT.APP_CODE = 2 
						and T_SFC_ACL.PERMISSION_CODE = 1 ";
        }

        /// <summary>
        /// Collects object codes granted directly to the user through the user's own SID, under the
        /// same status, app and permission filters as the group query.
        /// </summary>
        public string GetUserAuthorizationsText()
        {
            return
                @"select T_SFC_OBJECT.OBJECT_CODE as object_code
						from T_SFC_ACL, T_SFC_USER, T_SFC_OBJECT
						where T_SFC_USER.SID = T_SFC_ACL.SID and T_SFC_ACL.OBJECT_ID = T_SFC_OBJECT.OBJECT_ID
						and T_SFC_USER.USER_ID = :UserId 
                        and T_SFC_USER.STATUS_CODE = 1      -- Active users only
						and T_SFC_OBJECT.APP_CODE = 2 
						and T_SFC_ACL.PERMISSION_CODE = 1 ";
        }

        /// <summary>
        /// Returns all machines ordered by number, or only those tied to one PC when a device name
        /// is given.
        /// </summary>
        public string GetAllMachinesText(string device_name)
        {
            string text =
                @"SELECT m.MACHINE_ID as machine_id, m.MACHINE_NUMBER as machine_number, m.MACHINE_NAME as machine_name,
                        m.STATUS_CODE as status_code, m.STATUS_DATE as status_date
            	    from T_SFC_MACHINE m 
                    @WherePcName 
                    ORDER BY MACHINE_NUMBER";

            // Only null drops the filter; an empty string still adds the join and matches machines
            // whose PC_NAME equals the bound value. With the join the caller must bind
            // :DeviceName, and without it the text has no bind variables.
            if (device_name != null)
            {
                text = text.Replace("@WherePcName", " INNER JOIN T_SFC_MACHINE_PC mpc ON (m.MACHINE_ID = mpc.MACHINE_ID AND mpc.PC_NAME = :DeviceName) ");
            }
            else
            {
                text = text.Replace("@WherePcName", "");
            }

            return text;
        }

        /// <summary>
        /// Reports each machine's current state: its current machine-data row chosen by
        /// MACHINE_DATA_ID, the job, user, part and operation on it, and open downtime records.
        /// DOWNTIME_TYPE_CODE 0 feeds the machine_down_* columns and 1 the user_down_* columns;
        /// STOP_TIME IS NULL keeps only records still running. status_secs converts the day
        /// difference SYSDATE - STATUS_DATE to seconds, so 0.5 days gives 43200. Left joins keep
        /// machines with no data or downtime, with nulls in those columns.
        /// </summary>
        public string GetMachineStatusesText(int machine_id)
        {
            string text =
                @"SELECT m.MACHINE_ID as machine_id, m.MACHINE_NUMBER as machine_number, m.MACHINE_NAME as machine_name, 
                    pmdm.DOWNTIME_CODE_ID as machine_down_code,
                    pmdu.DOWNTIME_CODE_ID as user_down_code,
                    dcm.DOWNTIME_CODE_NUMBER as machine_down_number, dcu.DOWNTIME_CODE_NUMBER as user_down_number,
                    dcm.DOWNTIME_CODE_NAME as machine_down_name, dcu.DOWNTIME_CODE_NAME as user_down_name,
                    m.STATUS_CODE as status_code, m.STATUS_DATE as status_date, ROUND((SYSDATE - STATUS_DATE)*24*60*60) as status_secs,
				    j.JOB_NUMBER, j.JOB_NAME,   
				    u.USER_ID, u.USER_NAME, u.LAST_NAME, u.FIRST_NAME,  
				    p.PART_NUMBER, p.PART_NAME, o.OP_NUMBER, o.OP_NAME, md.GOOD_COUNT as good_count, md.SCRAPPED_COUNT as scrapped_count 
				    from T_SFC_MACHINE m  
				    LEFT JOIN T_SFC_MACHINE_DATA md on (m.MACHINE_ID = md.MACHINE_ID and m.MACHINE_DATA_ID = md.MACHINE_DATA_ID)  
				    LEFT JOIN T_SFC_USER u on md.USER_ID = u.USER_ID  
				    LEFT JOIN T_SFC_JOB j on md.JOB_ID = j.JOB_ID  
				    LEFT JOIN T_SFC_PART p on md.PART_ID = p.PART_ID  
				    LEFT JOIN T_SFC_OP o on md.OP_ID = o.OP_ID  
				    left join T_SFC_DT_PER_MACHINE_DATA pmdm on (pmdm.MACHINE_DATA_ID = m.MACHINE_DATA_ID and pmdm.DOWNTIME_TYPE_CODE = 0 and pmdm.STOP_TIME IS NULL)
				    left join T_SFC_DT_PER_MACHINE_DATA pmdu on (pmdu.MACHINE_DATA_ID = m.MACHINE_DATA_ID and pmdu.DOWNTIME_TYPE_CODE = 1 and pmdu.STOP_TIME IS NULL)
				    left join T_SFC_DOWNTIME_CODE dcm on (pmdm.DOWNTIME_CODE_ID = dcm.DOWNTIME_CODE_ID and pmdm.DOWNTIME_TYPE_CODE = dcm.DOWNTIME_TYPE_CODE)
				    left join T_SFC_DOWNTIME_CODE dcu on (pmdu.DOWNTIME_CODE_ID = dcu.DOWNTIME_CODE_ID and pmdu.DOWNTIME_TYPE_CODE = dcu.DOWNTIME_TYPE_CODE)
                    @WhereMachineClause
                    ORDER BY MACHINE_NUMBER";

            // Zero counts as a real id here, so it still filters, and only negative values return
            // every machine; the statistics methods below filter only on ids above zero.
            if (machine_id >= 0)
            {
                text = text.Replace("@WhereMachineClause", " where m.MACHINE_ID = :MachineId ");
            }
            else
            {
                text = text.Replace("@WhereMachineClause", "");
            }

            return text;
        }

        /// <summary>
        /// Every job sorted by job number.
        /// </summary>
        public string GetAllJobsText()
        {
            return
                @"SELECT JOB_ID as job_id, JOB_NUMBER as job_number, JOB_NAME as job_name 
                            from T_SFC_JOB 
                            ORDER BY JOB_NUMBER ASC ";
        }

        /// <summary>
        /// Every operation sorted by operation number.
        /// </summary>
        public string GetAllOperationsText()
        {
            return
                @"SELECT OP_ID as op_id, OP_NUMBER as op_number, OP_NAME as op_name
                    from T_SFC_OP 
                    ORDER BY OP_NUMBER ASC ";
        }

        /// <summary>
        /// The inner join drops parts whose PART_TYPE_ID has no matching part type; rows sort by
        /// type name, then part number.
        /// </summary>
        public string GetAllPartsText()
        {
            return
                @"SELECT pt.PART_TYPE_NAME as type_name, p.PART_ID as part_id, p.PART_NUMBER as part_number, p.PART_NAME as part_name
                            FROM T_SFC_PART p, T_SFC_PART_TYPE pt
                            WHERE p.PART_TYPE_ID = pt.PART_TYPE_ID
                            ORDER BY pt.PART_TYPE_NAME, p.PART_NUMBER ";
        }

        /// <summary>
        /// Returns codes whose type equals either bound value, so the caller binds the wanted type
        /// in :TypeCode and the shared type in :BothTypes.
        /// </summary>
        public string GetAllDowntimeCodesText()
        {
            return
                @"SELECT DOWNTIME_CODE_ID as code_id, DOWNTIME_CODE_NUMBER as code_number, DOWNTIME_CODE_NAME as code_name, DOWNTIME_TYPE_CODE as type_code
                    from T_SFC_DOWNTIME_CODE
                    where DOWNTIME_TYPE_CODE = :TypeCode or DOWNTIME_TYPE_CODE = :BothTypes 
                    ORDER BY DOWNTIME_CODE_NUMBER ASC ";
        }

        /// <summary>
        /// Every scrap code sorted by number.
        /// </summary>
        public string GetAllScrapCodesText()
        {
            return
                @"SELECT SCRAP_CODE_ID as code_id, SCRAP_CODE_NUMBER as code_number, SCRAP_CODE_NAME as code_name
				    from T_SFC_SCRAP_CODE
			        ORDER BY SCRAP_CODE_NUMBER ASC ";
        }

        /// <summary>
        /// Returns commands of the type bound to :CustomType plus any whose type code is greater
        /// than :MaxCommandCode.
        /// </summary>
        public string GetAllCustomCommandsText()
        {
            return
                @"SELECT COMMAND_ID as command_id, COMMAND_NUMBER as command_number, COMMAND_NAME as command_name
                        from T_SFC_COMMAND 
                        WHERE COMMAND_TYPE_CODE = :CustomType OR COMMAND_TYPE_CODE > :MaxCommandCode
                        ORDER BY COMMAND_NUMBER ASC ";
        }

        /// <summary>
        /// Builds a per-department productivity summary of setup, teardown, cycle, idle, planned
        /// and unplanned downtime hours and their costs over a chart-date range.
        /// </summary>
        public string GetStatsProductivityText(bool exclude_filter, int machine_id)
        {
            // Innermost, each machine-data row gets ST, TDT, CT and IT: the stored time, or the
            // stored time plus (SYSDATE - start) * 24 hours while a start time is set. A setup
            // started 2 hours ago with SETUP_TIME 1.5 gives 2 + 1.5 = 3.5. CYCLE_TIME is divided
            // by 60 before use, unlike the other three. Planned and unplanned downtime are summed
            // from type-0 downtime records split on adtc.planned and default to 0 through NVL.
            // Each cost is the hours times COST_PER_HR. Rows are summed over many dimensions, then
            // again per DEPT_ID. The dates are bound as strings in MM/DD/YYYY hh:mi:ss AM form
            // over a half-open range. The label is DEPT_NUMBER - DEPT_NAME, and becomes <No
            // Department> when both parts are empty or no department matches.
            string text =
@"select DEPT as GROUPBY,  md.CT, md.ST, md.PLANNED_DT, md.UNPLANNED_DT, md.TDT, md.IT, md.CT_COST, md.ST_COST, md.PLANNED_DT_COST, md.UNPLANNED_DT_COST, md.TDT_COST, md.IT_COST 
from 
(Select md.*,  CASE WHEN d.DEPT is null or d.DEPT = ' - ' THEN '<No Department>' ELSE d.DEPT END  as DEPT from (select DEPT_ID, sum(md.CT) as CT, sum(md.PLANNED_DT) as PLANNED_DT, sum(md.UNPLANNED_DT) as UNPLANNED_DT, sum(md.ST) as ST, sum(md.TDT) as TDT, sum(md.IT) as IT, sum(md.CT_COST) as CT_COST,sum(md.PLANNED_DT_COST) as PLANNED_DT_COST,sum(md.UNPLANNED_DT_COST) as UNPLANNED_DT_COST,sum(md.ST_COST) as ST_COST,sum(md.TDT_COST) as TDT_COST,sum(md.IT_COST) as IT_COST from (select  sum(md.CT) as CT, sum(md.PLANNED_DT) as PLANNED_DT, sum(md.UNPLANNED_DT) as UNPLANNED_DT, sum(md.ST) as ST, sum(md.TDT) as TDT, sum(md.IT) as IT, sum(COST_PER_HR*md.CT) as CT_COST, sum(COST_PER_HR*md.PLANNED_DT) as PLANNED_DT_COST, sum(COST_PER_HR*md.UNPLANNED_DT) as UNPLANNED_DT_COST, sum(COST_PER_HR*md.ST) as ST_COST, sum(COST_PER_HR*md.TDT) as TDT_COST, sum(COST_PER_HR*md.IT) as IT_COST, md.DEPT_ID, md.LOCATION_ID, md.GROUP_ID, md.MACHINE_ID, md.SHIFT_ID, md.USER_ID, md.PART_ID, md.PART_TYPE_ID, md.JOB_ID, md.CUSTOMER_ID, md.TRAVELER_ID, md.OP_ID, md.MACHINE_COST_CENTER_ID, md.MACHINE_WORK_CENTER_ID, md.MACHINE_TYPE_ID, md.MACHINE_REPORT_TYPE_ID, md.CHART_DATE 

from (select MD.* , (ST+TDT+CT+IT+PLANNED_DT+UNPLANNED_DT) as MT 
from (select md.*, NVL(DTT.UNPLANNED_DT,0) as UNPLANNED_DT 
from (select md.*, NVL(DTT.PLANNED_DT,0) as PLANNED_DT 
from (select  CASE WHEN  SETUP_START_TIME IS NULL  THEN SETUP_TIME ELSE ((SYSDATE - SETUP_START_TIME)*24) + SETUP_TIME END  as ST, CASE WHEN  TEARDOWN_START_TIME IS NULL  THEN TEARDOWN_TIME ELSE ((SYSDATE - TEARDOWN_START_TIME)*24) + TEARDOWN_TIME END  as TDT, CASE WHEN  CYCLE_START_TIME IS NULL  THEN CYCLE_TIME/60 ELSE ((SYSDATE - CYCLE_START_TIME)*24) + CYCLE_TIME/60 END  as CT, CASE WHEN  IDLE_START_TIME IS NULL  THEN IDLE_TIME ELSE ((SYSDATE - IDLE_START_TIME)*24) + IDLE_TIME END  as IT,GOOD_COUNT+SCRAPPED_COUNT as PART_COUNT, md.* 
from (select TRAVELER_ID, md.* 
from ( select CUSTOMER_ID, md.* 
from ( select m.MACHINE_TYPE_ID, m.MACHINE_WORK_CENTER_ID, m.MACHINE_COST_CENTER_ID, m.MACHINE_REPORT_TYPE_ID, md.* 
from T_SFC_MACHINE_DATA md  
left join T_SFC_MACHINE m on m.MACHINE_ID = md.MACHINE_ID) md 
left join T_SFC_JOB j  on j.JOB_ID = md.JOB_ID) md 
left join T_SFC_PART_PER_JOB ppj  on ppj.JOB_ID = md.JOB_ID and ppj.PART_ID = md.PART_ID) md  
where CHART_DATE >= TO_DATE(:StartDate, 'MM/DD/YYYY hh:mi:ss AM') and CHART_DATE < TO_DATE(:EndDate, 'MM/DD/YYYY hh:mi:ss AM') and 
@ExcludeShiftlessClause
@MachineIdClause
md.IS_MANUAL = 0  and ((md.STOP_TIME IS NULL) OR  (md.START_TIME <> md.STOP_TIME)) ) md  
left JOIN ( select MACHINE_DATA_ID ,sum( CASE WHEN  START_TIME IS NULL  THEN DURATION ELSE  CASE WHEN  STOP_TIME IS NULL  THEN ((SYSDATE-START_TIME) + DURATION)*24 ELSE DURATION END  END ) as PLANNED_DT 
from T_SFC_DT_PER_MACHINE_DATA adt  
inner join T_SFC_DOWNTIME_CODE adtc on adt.DOWNTIME_CODE_ID = adtc.DOWNTIME_CODE_ID 
where adtc.planned = 1 and adt.DOWNTIME_TYPE_CODE = 0 group by adt.MACHINE_DATA_ID ) DTT on DTT.MACHINE_DATA_ID = md.MACHINE_DATA_ID ) md  
left JOIN ( select MACHINE_DATA_ID ,sum( CASE WHEN  START_TIME IS NULL  THEN DURATION ELSE  CASE WHEN  STOP_TIME IS NULL  THEN ((SYSDATE-START_TIME) + DURATION)*24 ELSE DURATION END  END ) as UNPLANNED_DT from T_SFC_DT_PER_MACHINE_DATA adt  
inner join T_SFC_DOWNTIME_CODE adtc on adt.DOWNTIME_CODE_ID = adtc.DOWNTIME_CODE_ID where adtc.planned = 0 and adt.DOWNTIME_TYPE_CODE = 0 group by adt.MACHINE_DATA_ID ) DTT on DTT.MACHINE_DATA_ID = md.MACHINE_DATA_ID  ) MD) md  
inner join T_SFC_MACHINE m on m.MACHINE_ID = md.MACHINE_ID  
group by md.MACHINE_ID, md.DEPT_ID, md.LOCATION_ID, md.GROUP_ID, md.SHIFT_ID, md.USER_ID, md.PART_ID, md.PART_TYPE_ID, md.JOB_ID, md.CUSTOMER_ID, md.TRAVELER_ID, md.OP_ID, md.MACHINE_COST_CENTER_ID, md.MACHINE_WORK_CENTER_ID, md.MACHINE_TYPE_ID, md.MACHINE_REPORT_TYPE_ID, md.CHART_DATE) md 
group by DEPT_ID) md 
left join ( Select DEPT_ID, NVL(DEPT_NUMBER,'')|| ' - ' ||NVL(DEPT_NAME,'') as DEPT from T_SFC_DEPT ) d on md.DEPT_ID = d.DEPT_ID)md order by DEPT";

            // Each inserted clause ends in AND because the fixed condition md.IS_MANUAL = 0
            // follows the placeholders; replacing with an empty string leaves that condition
            // joined straight to the date test.
            text = exclude_filter ? text.Replace("@ExcludeShiftlessClause", " md.SHIFT_ID IS NOT NULL AND ") : text.Replace("@ExcludeShiftlessClause", "");
            // Only ids above zero add the filter and then require :MachineId to be bound; 0 or
            // negative values cover all machines.
            text = (machine_id > 0) ? text.Replace("@MachineIdClause", " md.MACHINE_ID = :MachineId AND ") : text.Replace("@MachineIdClause", "");

            return text;
        }

        /// <summary>
        /// Builds per-department, per-downtime-code totals and averages of downtime hours and cost
        /// over a chart-date range.
        /// </summary>
        public string GetStatsMachineDowntimeText(bool exclude_filter, int machine_id)
        {
            // Only DOWNTIME_TYPE_CODE 0 records are used, and the inner join drops machine-data
            // rows that have none. Each record's DOWNTIME is DURATION when START_TIME is null or
            // the record is closed; for an open record the elapsed days are added to DURATION and
            // the sum is multiplied by 24. Cost multiplies DOWNTIME by the machine's COST_PER_HR.
            // AVG_DT and AVG_DT_COST average per downtime record, not per machine-data row. Rows
            // sort by department label, then code number.
            string text =
@"Select md.*, CASE WHEN d.DEPT is null or d.DEPT = ' - ' THEN '<No Department>' ELSE d.DEPT END  as DEPT 
from (select DEPT_ID, DOWNTIME_CODE_NUMBER, DOWNTIME_CODE_NAME, DOWNTIME_CODE_ID, sum(DOWNTIME) as DOWNTIME, sum(COST_PER_HR*DOWNTIME) as DOWNTIME_COST, avg(DOWNTIME) as AVG_DT,  avg(COST_PER_HR*DOWNTIME) as AVG_DT_COST from 
(Select md.*, d.DOWNTIME_CODE_NUMBER, d.DOWNTIME_CODE_NAME 
from (Select md.*,COST_PER_HR 
from ( select DOWNTIME_CODE_ID, DOWNTIME, md.* 
from ( select TRAVELER_ID, md.* 
from ( select CUSTOMER_ID, md.* 
from ( select m.MACHINE_TYPE_ID, m.MACHINE_WORK_CENTER_ID, m.MACHINE_COST_CENTER_ID, m.MACHINE_REPORT_TYPE_ID, md.* 
from T_SFC_MACHINE_DATA md  
left join T_SFC_MACHINE m on m.MACHINE_ID = md.MACHINE_ID) md 
left join T_SFC_JOB j  on j.JOB_ID = md.JOB_ID) md 
left join T_SFC_PART_PER_JOB ppj  on ppj.JOB_ID = md.JOB_ID and ppj.PART_ID = md.PART_ID) md 
inner join ( select  CASE WHEN  START_TIME IS NULL  THEN DURATION ELSE  CASE WHEN  STOP_TIME IS NULL  THEN ((SYSDATE-START_TIME) + DURATION)*24 ELSE DURATION END  END  as DOWNTIME , dt.* 
from T_SFC_DT_PER_MACHINE_DATA dt  
inner join T_SFC_DOWNTIME_CODE dtc  on (dtc.DOWNTIME_CODE_ID = dt.DOWNTIME_CODE_ID and dt.DOWNTIME_TYPE_CODE = 0)) dt on md.MACHINE_DATA_ID = dt.MACHINE_DATA_ID 
where CHART_DATE >= TO_DATE(:StartDate, 'MM/DD/YYYY HH:MI:SS AM')  and CHART_DATE < TO_DATE(:EndDate, 'MM/DD/YYYY HH:MI:SS AM')  and 
@ExcludeShiftlessClause
@MachineIdClause 
md.IS_MANUAL = 0  and ((md.STOP_TIME IS NULL) OR  (md.START_TIME <> md.STOP_TIME)) ) md 
inner join T_SFC_MACHINE m  on m.MACHINE_ID = md.MACHINE_ID ) md 
left join ( Select DOWNTIME_CODE_ID, DOWNTIME_CODE_NUMBER, DOWNTIME_CODE_NAME from T_SFC_DOWNTIME_CODE ) d on md.DOWNTIME_CODE_ID = d.DOWNTIME_CODE_ID) md 
group by DEPT_ID, DOWNTIME_CODE_NUMBER, DOWNTIME_CODE_NAME, DOWNTIME_CODE_ID) md 
left join ( Select DEPT_ID, NVL(DEPT_NUMBER,'')|| ' - ' ||NVL(DEPT_NAME,'') as DEPT from T_SFC_DEPT ) d on md.DEPT_ID = d.DEPT_ID 
order by DEPT, DOWNTIME_CODE_NUMBER";

            // Same placeholder handling as the productivity query, so each inserted clause also
            // ends with AND.
            text = exclude_filter ? text.Replace("@ExcludeShiftlessClause", " md.SHIFT_ID IS NOT NULL AND ") : text.Replace("@ExcludeShiftlessClause", "");
            // Ids of zero or less leave the query covering all machines, with no :MachineId to
            // bind.
            text = (machine_id > 0) ? text.Replace("@MachineIdClause", " md.MACHINE_ID = :MachineId AND ") : text.Replace("@MachineIdClause", "");

            return text;
        }

        /// <summary>
        /// Inserts one log row using INSERT ... SELECT so the department, location and group are
        /// copied from the machine's group and location, with the database clock as the time stamp.
        /// Because both joins are inner, a machine with no matching group or location, or an
        /// unknown machine id, inserts nothing rather than failing.
        /// </summary>
        public string AddEventText()
        {
            return
                @"INSERT INTO T_SFC_MDC_LOG(COMMAND_ID, DEPT_ID, LOCATION_ID, GROUP_ID, MACHINE_ID, COMMAND_TIME_CODE, TIME_STAMP, PARAM1)
                                select :CommandId, l.dept_id, g.location_id, m.group_id, :MachineId, :CommandTimeCode, SYSDATE, :Parms
                                   from T_SFC_MACHINE m
                                   join T_SFC_GROUP g on g.GROUP_ID = m.GROUP_ID
                                   join T_SFC_LOCATION l on l.LOCATION_ID = g.LOCATION_ID
                                   where machine_id = :MachineId";
        }

        /// <summary>
        /// The version matches when this returns at least one row whose DB_ITEM_CODE is 1 and whose
        /// value equals the bound :DBVersion.
        /// </summary>
        public string IsValidConnectedVersionText()
        {
            return "select * from T_SFC_DB_ITEM where DB_ITEM_CODE = 1 and DB_ITEM_VALUE = :DBVersion";
        }



        /// <summary>
        /// Returns the MdcDatabase.DBVERSION_ORACLE_V11 constant as the lowest database version
        /// this provider reports.
        /// </summary>
        public int GetDbVersionMin()
        {
            return MdcDatabase.DBVERSION_ORACLE_V11;
        }


        /// <summary>
        /// Returns what ExecuteNonQuery gives, which is the number of rows the command affected.
        /// </summary>
        public int ExecuteReturningId(DbCommand cmd)
        {
            return cmd.ExecuteNonQuery();
        }



        /// <summary>
        /// Adds Oracle's colon prefix, so "MachineId" becomes ":MachineId", matching the names used
        /// in the query texts.
        /// </summary>
        public string MakeParameterName(string name)
        {
            return ":" + name;
        }

        /// <summary>
        /// Looks the column up by name (GetOrdinal throws if it is absent) and returns defaultval
        /// for a database null. Otherwise the value is read as a decimal and cast to int, which
        /// truncates toward zero, so 3.7 becomes 3; a value outside the int range raises
        /// OverflowException.
        /// </summary>
        public int MakeIntFromReaderObject(DbDataReader rdr, string colname, int defaultval = 0)
        {
            var col = rdr.GetOrdinal(colname);
            if (rdr.IsDBNull(col))
            {
                return defaultval;
            }
            return (int)rdr.GetDecimal(col);
        }

        /// <summary>
        /// Same lookup and null fallback as the int helper, but the value is read directly with
        /// GetDouble.
        /// </summary>
        public double MakeDoubleFromReaderObject(DbDataReader rdr, string colname, double defaultval = 0.0)
        {
            var col = rdr.GetOrdinal(colname);
            if (rdr.IsDBNull(col))
            {
                return defaultval;
            }
            return rdr.GetDouble(col);
        }
    }
}
