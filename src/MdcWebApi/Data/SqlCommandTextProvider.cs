/*
 * Builds the SQL Server command text for the API's queries. These cover user lookups and their
 * permission object codes, the machine list and live machine status, lookup lists, productivity
 * and downtime statistics, and event log inserts. Callers bind parameters under the @-names used
 * in each text, which MakeParameterName produces, and then read result columns by their aliases
 * through the reader helpers at the end. Methods that take arguments splice optional clauses into
 * a placeholder with string Replace, so the placeholder never reaches the server while the values
 * stay bound parameters. WITH (NOLOCK) lets reads skip waiting on locks, so they may see
 * uncommitted rows.
 */
using System.Data.Common;

namespace MdcWebApi.Data
{
	public class SqlCommandTextProvider : IDbCommandTextProvider
	{
        /// <summary>
        /// Returns every row of T_SFC_USER ordered by USER_NAME, with the lower-case aliases as the
        /// result column names.
        /// </summary>
        public string GetAllUsersText()
        {
            return @"SELECT u.USER_ID as user_id, u.USER_NAME as user_name, u.LAST_NAME as last_name, u.FIRST_NAME as first_name
            	    from T_SFC_USER u  
                    ORDER BY USER_NAME ASC";
        }

		/// <summary>
		/// There is no ORDER BY, so if several rows share a name, TOP 1 returns any one of them. An
		/// empty result means no user has that name. The stored PASSWORD column comes back with the
		/// row.
		/// </summary>
		public string GetUserText()
        {
            return @"SELECT TOP 1 u.USER_ID as user_id, u.USER_NAME as user_name, u.PASSWORD as password
            	    from T_SFC_USER u  
                    WHERE u.USER_NAME = @UserName";
        }

        public string GetUserGroupAuthorizationsText()
		{
			return @"select T_SFC_OBJECT.OBJECT_CODE as object_code
					from T_SFC_ACL with (NOLOCK), T_SFC_USER_PER_USERGROUP with (NOLOCK), 
					T_SFC_USERGROUP with (NOLOCK), T_SFC_OBJECT with (NOLOCK), T_SFC_USER with (NOLOCK)
				    where T_SFC_ACL.SID = T_SFC_USERGROUP.SID 
					and T_SFC_USER_PER_USERGROUP.USERGROUP_ID = T_SFC_USERGROUP.USERGROUP_ID 
					and T_SFC_USER_PER_USERGROUP.USER_ID = @UserId
                    and T_SFC_USER_PER_USERGROUP.USER_ID = T_SFC_USER.USER_ID
					and T_SFC_USER.STATUS_CODE = 1      -- Active users only
					and T_SFC_ACL.OBJECT_ID = T_SFC_OBJECT.OBJECT_ID 
					and T_SFC_OBJECT.APP_CODE = 2 
					and T_SFC_ACL.PERMISSION_CODE = 1 ";
        }


		/// <summary>
		/// Uses the same filters as the group query, but the grant comes from ACL entries on the
		/// user's own SID rather than a group's.
		/// </summary>
		public string GetUserAuthorizationsText()
		{
			return @"select T_SFC_OBJECT.OBJECT_CODE as object_code
					from T_SFC_ACL with (NOLOCK), T_SFC_USER with (NOLOCK), T_SFC_OBJECT with (NOLOCK)
					where T_SFC_USER.SID = T_SFC_ACL.SID and T_SFC_ACL.OBJECT_ID = T_SFC_OBJECT.OBJECT_ID
					and T_SFC_USER.USER_ID = @UserId 
                    and T_SFC_USER.STATUS_CODE = 1      -- Active users only
					and T_SFC_OBJECT.APP_CODE = 2 
					and T_SFC_ACL.PERMISSION_CODE = 1 ";
		}


		public string GetAllMachinesText(string device_name )
		{
			string query = @"SELECT m.MACHINE_ID as machine_id, m.MACHINE_NUMBER as machine_number, m.MACHINE_NAME as machine_name,
                        m.STATUS_CODE as status_code, m.STATUS_DATE as status_date
            	    from T_SFC_MACHINE m 
                    @WherePcName 
                    ORDER BY MACHINE_NUMBER;";

			// Both branches replace the placeholder. If it were left in, the server would treat
			// @WherePcName as an undeclared variable and reject the statement.
			if (device_name != null)
				query = query.Replace( "@WherePcName", " INNER JOIN T_SFC_MACHINE_PC mpc ON (m.MACHINE_ID = mpc.MACHINE_ID AND mpc.PC_NAME = @DeviceName) " );
			else
				query = query.Replace( "@WherePcName", "" );

			return query;
		}


		/// <summary>
		/// Returns one row per machine, filled from the T_SFC_MACHINE_DATA row named by the
		/// machine's MACHINE_DATA_ID, with its user, job, part, operation and counts. The LEFT
		/// JOINs keep machines that have no such row and leave those columns null. The two downtime
		/// joins pick open entries (STOP_TIME IS NULL) of type 0 and type 1, the values of
		/// DowntimeCode.CODE_TYPE_MACHINE and CODE_TYPE_USER. If a type has two open entries, the
		/// machine appears twice. status_secs counts seconds since STATUS_DATE on the server clock.
		/// </summary>
		public string GetMachineStatusesText(int machine_id)
		{
			string query = @"SELECT m.MACHINE_ID as machine_id, m.MACHINE_NUMBER as machine_number, m.MACHINE_NAME as machine_name, 
                    pmdm.DOWNTIME_CODE_ID as machine_down_code,
                    pmdu.DOWNTIME_CODE_ID as user_down_code,
                    dcm.DOWNTIME_CODE_NUMBER as machine_down_number, dcu.DOWNTIME_CODE_NUMBER as user_down_number,
                    dcm.DOWNTIME_CODE_NAME as machine_down_name, dcu.DOWNTIME_CODE_NAME as user_down_name,
                    m.STATUS_CODE as status_code, m.STATUS_DATE as status_date, DATEDIFF(SECOND, STATUS_DATE, GETDATE()) as status_secs,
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

			// When machine_id is 0 or more, the query filters to that machine and @MachineId must
			// be bound. A negative value such as -1 returns all machines. Here 0 still filters,
			// whereas the stats methods filter only on positive ids.
			if (machine_id >= 0)
				query = query.Replace("@WhereMachineClause", " where m.MACHINE_ID = @MachineId ");
			else
				query = query.Replace("@WhereMachineClause", "");

			return query;
		} 


		public string GetAllJobsText()
		{
			return @"SELECT JOB_ID as job_id, JOB_NUMBER as job_number, JOB_NAME as job_name 
                            from T_SFC_JOB 
                            ORDER BY JOB_NUMBER ASC; ";
		}


		public string GetAllOperationsText()
		{
			return @"SELECT OP_ID as op_id, OP_NUMBER as op_number, OP_NAME as op_name
                    from T_SFC_OP 
                    ORDER BY OP_NUMBER ASC; ";
		}


		/// <summary>
		/// The comma join acts as an inner join, so parts whose PART_TYPE_ID has no T_SFC_PART_TYPE
		/// row are left out. Rows are sorted by type name, then by part number.
		/// </summary>
		public string GetAllPartsText()
		{
			return @"SELECT pt.PART_TYPE_NAME as type_name, p.PART_ID as part_id, p.PART_NUMBER as part_number, p.PART_NAME as part_name
                            FROM T_SFC_PART p, T_SFC_PART_TYPE pt
                            WHERE p.PART_TYPE_ID = pt.PART_TYPE_ID
                            ORDER BY pt.PART_TYPE_NAME, p.PART_NUMBER; ";
		}


		public string GetAllDowntimeCodesText()
		{
			return @"SELECT DOWNTIME_CODE_ID as code_id, DOWNTIME_CODE_NUMBER as code_number, DOWNTIME_CODE_NAME as code_name, DOWNTIME_TYPE_CODE as type_code
                    from T_SFC_DOWNTIME_CODE
                    where DOWNTIME_TYPE_CODE = @TypeCode or DOWNTIME_TYPE_CODE = @BothTypes 
                    ORDER BY DOWNTIME_CODE_NUMBER ASC; ";
		}


        public string GetAllScrapCodesText()
        {
            return @"SELECT SCRAP_CODE_ID as code_id, SCRAP_CODE_NUMBER as code_number, SCRAP_CODE_NAME as code_name
				    from T_SFC_SCRAP_CODE
			        ORDER BY SCRAP_CODE_NUMBER ASC; ";
        }


        public string GetAllCustomCommandsText()
		{
			return @"SELECT COMMAND_ID as command_id, COMMAND_NUMBER as command_number, COMMAND_NAME as command_name
                        from T_SFC_COMMAND 
                        WHERE COMMAND_TYPE_CODE = @CustomType OR COMMAND_TYPE_CODE > @MaxCommandCode
                        ORDER BY COMMAND_NUMBER ASC; ";
		}


		public string GetStatsProductivityText(bool exclude_filter, int machine_id)
		{
			// A phase whose start time is set adds the elapsed time in hours. For example, a setup
			// started 90 minutes ago gives 0.0625 days times 24, which is 1.5; with SETUP_TIME
			// 0.5, ST is 2.0. CYCLE_TIME is divided by 60 before it is added, while the other
			// stored times are added as they are. An open downtime entry adds (elapsed days +
			// DURATION) times 24, and other entries add DURATION. Rows are kept only when
			// IS_MANUAL is 0 and the row is still open or its START_TIME differs from its
			// STOP_TIME.
			string query =
			 @"SELECT
  SUM(MT)               AS MT,
  SUM(ST)               AS ST,
  SUM(TDT)              AS TDT,
  SUM(CT)               AS CT,
  SUM(PLANNED_DT)       AS PLANNED_DT,
  SUM(UNPLANNED_DT)     AS UNPLANNED_DT,
  SUM(IT)               AS IT,
  COST_PER_HR
FROM
  (SELECT
     md.*,
     IsNull(m.COST_PER_HR, 0) AS COST_PER_HR
   FROM
     (SELECT
        MD.*,
        (ST + TDT + CT + IT + PLANNED_DT + UNPLANNED_DT) AS MT
      FROM
        (SELECT
           md.*,
           IsNull(DTT.UNPLANNED_DT, 0) AS UNPLANNED_DT
         FROM
           (SELECT
              md.*,
              IsNull(DTT.PLANNED_DT, 0) AS PLANNED_DT
            FROM (SELECT
                    CASE WHEN SETUP_START_TIME IS NULL
                      THEN SETUP_TIME
                    ELSE
                      (Convert(FLOAT, GETDATE() - SETUP_START_TIME) * 24) + SETUP_TIME END         AS ST,
                    CASE WHEN TEARDOWN_START_TIME IS NULL
                      THEN TEARDOWN_TIME
                    ELSE (Convert(FLOAT, GETDATE() - TEARDOWN_START_TIME) * 24) +
                         TEARDOWN_TIME END                                                         AS TDT,
                    CASE WHEN CYCLE_START_TIME IS NULL
                      THEN CYCLE_TIME / 60
                    ELSE (Convert(FLOAT, GETDATE() - CYCLE_START_TIME) * 24) + CYCLE_TIME / 60 END AS CT,
                    CASE WHEN IDLE_START_TIME IS NULL
                      THEN IDLE_TIME
                    ELSE (Convert(FLOAT, GETDATE() - IDLE_START_TIME) * 24) + IDLE_TIME END        AS IT,
                    GOOD_COUNT + SCRAPPED_COUNT                                                    AS PART_COUNT,
                    md.*
                  FROM (SELECT
                          TRAVELER_ID,
                          md.*
                        FROM (SELECT
                                CUSTOMER_ID,
                                md.*
                              FROM (SELECT
                                      m.MACHINE_TYPE_ID,
                                      m.MACHINE_WORK_CENTER_ID,
                                      m.MACHINE_COST_CENTER_ID,
                                      m.MACHINE_REPORT_TYPE_ID,
                                      md.*
                                    FROM T_SFC_MACHINE_DATA md WITH ( NOLOCK )
                                      LEFT JOIN T_SFC_MACHINE m WITH ( NOLOCK ) ON m.MACHINE_ID = md.MACHINE_ID) md
                                LEFT JOIN T_SFC_JOB j WITH ( NOLOCK ) ON j.JOB_ID = md.JOB_ID) md
                          LEFT JOIN T_SFC_PART_PER_JOB ppj WITH ( NOLOCK )
                            ON ppj.JOB_ID = md.JOB_ID AND ppj.PART_ID = md.PART_ID) md
                  WHERE CHART_DATE >= CAST(@StartDate AS DATETIME) AND CHART_DATE < CAST(@EndDate AS DATETIME) AND
                        @ExcludeShiftlessClause
                        -- md.DEPT_ID = 1 AND 
                        @MachineIdClause
                        md.IS_MANUAL = 0 AND
                        ((md.STOP_TIME IS NULL) OR (md.START_TIME <> md.STOP_TIME))) md
              LEFT JOIN (SELECT
                           MACHINE_DATA_ID,
                           sum(CASE WHEN START_TIME IS NULL
                             THEN DURATION
                               ELSE CASE WHEN STOP_TIME IS NULL
                                 THEN (Convert(FLOAT, GETDATE() - START_TIME) + DURATION) * 24
                                    ELSE DURATION END END) AS PLANNED_DT
                         FROM T_SFC_DT_PER_MACHINE_DATA adt WITH ( NOLOCK )
                           INNER JOIN T_SFC_DOWNTIME_CODE adtc ON adt.DOWNTIME_CODE_ID = adtc.DOWNTIME_CODE_ID
                         WHERE adtc.planned = 1 AND adt.DOWNTIME_TYPE_CODE = 0
                         GROUP BY adt.MACHINE_DATA_ID) DTT ON DTT.MACHINE_DATA_ID = md.MACHINE_DATA_ID) md
           LEFT JOIN (SELECT
                        MACHINE_DATA_ID,
                        sum(CASE WHEN START_TIME IS NULL
                          THEN DURATION
                            ELSE CASE WHEN STOP_TIME IS NULL
                              THEN (Convert(FLOAT, GETDATE() - START_TIME) + DURATION) * 24
                                 ELSE DURATION END END) AS UNPLANNED_DT
                      FROM T_SFC_DT_PER_MACHINE_DATA adt WITH ( NOLOCK )
                        INNER JOIN T_SFC_DOWNTIME_CODE adtc ON adt.DOWNTIME_CODE_ID = adtc.DOWNTIME_CODE_ID
                      WHERE adtc.planned = 0 AND adt.DOWNTIME_TYPE_CODE = 0
                      GROUP BY adt.MACHINE_DATA_ID) DTT ON DTT.MACHINE_DATA_ID = md.MACHINE_DATA_ID) MD) md
     LEFT JOIN T_SFC_MACHINE m WITH ( NOLOCK ) ON (md.MACHINE_ID = m.MACHINE_ID)) md
GROUP BY COST_PER_HR;";

			// Each spliced clause ends in "AND " so that it chains onto the md.IS_MANUAL condition
			// that follows. When exclude_filter is true, only rows that have a SHIFT_ID are kept.
			query = exclude_filter ? query.Replace("@ExcludeShiftlessClause", " md.SHIFT_ID IS NOT NULL AND ") : query.Replace("@ExcludeShiftlessClause", "");

			// A positive machine_id narrows the query to one machine and needs @MachineId bound. A
			// value of 0 or less covers all machines.
			query = machine_id > 0 ? query.Replace("@MachineIdClause", " md.MACHINE_ID = @MachineId AND ") : query.Replace("@MachineIdClause", "");

			return query;
		}


		/// <summary>
		/// Gives total hours and cost per downtime code for type 0 entries on machine data rows
		/// that pass the same date, manual and zero-length filters as the productivity query. The
		/// inner join drops data rows that have no such entry, so codes with no use in the range do
		/// not appear. DOWNTIME_COST adds COST_PER_HR times the hours of each entry; for example,
		/// 2.5 hours at a rate of 40 adds 100.
		/// </summary>
		public string GetStatsMachineDowntimeText(bool exclude_filter, int machine_id)
		{
			string query =
			 @"SELECT
  DOWNTIME_CODE_ID,
  DOWNTIME_CODE_NUMBER,
  DOWNTIME_CODE_NAME,  
  sum(IsNull(md.DOWNTIME, 0))                          AS DOWNTIME,
  sum(IsNull(COST_PER_HR, 0) * IsNull(md.DOWNTIME, 0)) AS DOWNTIME_COST
FROM (SELECT
        md.*,
        DOWNTIME,
        DOWNTIME_CODE_ID,
        DOWNTIME_CODE_NUMBER,
        DOWNTIME_CODE_NAME,
        CASE WHEN dtc.DT = ' - '
          THEN ''
        ELSE dtc.DT END AS DT
      FROM (SELECT
              md.*,
              IsNull(m.COST_PER_HR, 0) AS COST_PER_HR
            FROM (SELECT
                    CASE WHEN SETUP_START_TIME IS NULL
                      THEN SETUP_TIME
                    ELSE (Convert(FLOAT, GETDATE() - SETUP_START_TIME) * 24) + SETUP_TIME END       AS ST,
                    CASE WHEN TEARDOWN_START_TIME IS NULL
                      THEN TEARDOWN_TIME
                    ELSE (Convert(FLOAT, GETDATE() - TEARDOWN_START_TIME) * 24) + TEARDOWN_TIME END AS TDT,
                    CASE WHEN CYCLE_START_TIME IS NULL
                      THEN CYCLE_TIME / 60
                    ELSE (Convert(FLOAT, GETDATE() - CYCLE_START_TIME) * 24) + CYCLE_TIME / 60 END  AS CT,
                    CASE WHEN IDLE_START_TIME IS NULL
                      THEN IDLE_TIME
                    ELSE (Convert(FLOAT, GETDATE() - IDLE_START_TIME) * 24) + IDLE_TIME END         AS IT,
                    GOOD_COUNT + SCRAPPED_COUNT                                                     AS PART_COUNT,
                    md.*
                  FROM (SELECT
                          TRAVELER_ID,
                          md.*
                        FROM (SELECT
                                CUSTOMER_ID,
                                md.*
                              FROM (SELECT
                                      m.MACHINE_TYPE_ID,
                                      m.MACHINE_WORK_CENTER_ID,
                                      m.MACHINE_COST_CENTER_ID,
                                      m.MACHINE_REPORT_TYPE_ID,
                                      md.*
                                    FROM T_SFC_MACHINE_DATA md WITH ( NOLOCK ) LEFT JOIN T_SFC_MACHINE m WITH ( NOLOCK )
                                        ON m.MACHINE_ID = md.MACHINE_ID) md LEFT JOIN T_SFC_JOB j WITH ( NOLOCK )
                                  ON j.JOB_ID = md.JOB_ID) md LEFT JOIN T_SFC_PART_PER_JOB ppj WITH ( NOLOCK )
                            ON ppj.JOB_ID = md.JOB_ID AND ppj.PART_ID = md.PART_ID) md
                  WHERE CHART_DATE >= CAST(@StartDate AS DATETIME) AND CHART_DATE < CAST(@EndDate AS DATETIME) AND
                        @ExcludeShiftlessClause
                        @MachineIdClause
                        md.IS_MANUAL = 0 AND
                        ((md.STOP_TIME IS NULL) OR (md.START_TIME <> md.STOP_TIME))) md LEFT JOIN T_SFC_MACHINE m WITH
              ( NOLOCK ) ON (md.MACHINE_ID = m.MACHINE_ID)) md INNER JOIN (SELECT
                                                                             MACHINE_DATA_ID,
                                                                             adt.DOWNTIME_CODE_ID,
                                                                             DOWNTIME_CODE_NUMBER,
                                                                             DOWNTIME_CODE_NAME,
                                                                             DOWNTIME_CODE_NUMBER + ' - ' +
                                                                             DOWNTIME_CODE_NAME         AS DT,
                                                                             CASE WHEN START_TIME IS NULL
                                                                               THEN DURATION
                                                                             ELSE CASE WHEN STOP_TIME IS NULL
                                                                               THEN
                                                                                 (Convert(FLOAT, GETDATE() - START_TIME)
                                                                                  + DURATION) * 24
                                                                                  ELSE DURATION END END AS DOWNTIME
                                                                           FROM
                                                                             T_SFC_DT_PER_MACHINE_DATA adt WITH ( NOLOCK
                                                                             ) INNER JOIN T_SFC_DOWNTIME_CODE adtc
                                                                               ON adt.DOWNTIME_CODE_ID =
                                                                                  adtc.DOWNTIME_CODE_ID
                                                                           WHERE adt.DOWNTIME_TYPE_CODE = 0) dtc
          ON md.MACHINE_DATA_ID = dtc.MACHINE_DATA_ID) md
GROUP BY DOWNTIME_CODE_NUMBER, DOWNTIME_CODE_NAME, DOWNTIME_CODE_ID
ORDER BY DOWNTIME_CODE_NUMBER;";

			// The placeholders are handled as in the productivity query: each clause ends in "AND
			// ", and only a positive machine_id filters.
			query = exclude_filter ? query.Replace("@ExcludeShiftlessClause", " md.SHIFT_ID IS NOT NULL AND ") : query.Replace("@ExcludeShiftlessClause", "");

			query = machine_id > 0 ? query.Replace("@MachineIdClause", " md.MACHINE_ID = @MachineId AND ") : query.Replace("@MachineIdClause", "");

			return query;
		}


		public string AddEventText()
		{
			return @"INSERT INTO T_SFC_MDC_LOG(COMMAND_ID, DEPT_ID, LOCATION_ID, GROUP_ID, MACHINE_ID, COMMAND_TIME_CODE, TIME_STAMP, PARAM1)
                                select @CommandId, l.dept_id, g.location_id, m.group_id, @MachineId, @CommandTimeCode, GETDATE(), @Parms
                                   from T_SFC_MACHINE m
                                   join T_SFC_GROUP g on g.GROUP_ID = m.GROUP_ID
                                   join T_SFC_LOCATION l on l.LOCATION_ID = g.LOCATION_ID
                                   where machine_id = @MachineId;
                                SELECT CAST(scope_identity() AS int)";
		}


		public string IsValidConnectedVersionText()
		{
			return @"select * from T_SFC_DB_ITEM where DB_ITEM_CODE = 1 and DB_ITEM_VALUE = @DBVersion";
		}


		public int GetDbVersionMin()
		{
			return MdcDatabase.DBVERSION_SQL_V11;
		}

		public string MakeParameterName(string name)
		{
			return "@" + name;
		}


        /// <summary>
        /// Reads the first column of the first row. The insert text casts the identity to int, so
        /// unboxing works, but a NULL identity arrives as DBNull and the cast throws
        /// InvalidCastException.
        /// </summary>
        public int ExecuteReturningId(DbCommand cmd)
        {
            return (int)cmd.ExecuteScalar();
        }

		/// <summary>
		/// A null column returns defaultval. The column must exist, or GetOrdinal throws, and it
		/// must come back as an SQL int, because unboxing to int fails for bigint, smallint or
		/// decimal values.
		/// </summary>
		public int MakeIntFromReaderObject(DbDataReader rdr, string colname, int defaultval = 0)
        {
            if (rdr.IsDBNull(rdr.GetOrdinal(colname)))
                return defaultval;
            return (int)rdr[colname];
        }

        /// <summary>
        /// The column must come back as an SQL float, such as the SUMs in the stats queries,
        /// because unboxing a real or decimal value to double fails.
        /// </summary>
        public double MakeDoubleFromReaderObject(DbDataReader rdr, string colname, double defaultval = 0.0)
        {
            if (rdr.IsDBNull(rdr.GetOrdinal(colname)))
                return defaultval;
            return (double)rdr[colname];
        }
    }
}
