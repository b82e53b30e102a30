/*
 * Declares the contract for supplying database command text for users, authorizations, machines,
 * jobs, parts, codes, statistics and events. It also declares helpers for naming parameters,
 * running a command that yields an integer id, reporting a minimum database version, and reading
 * int or double columns by name with a fallback value.
 */
using System.Data.Common;
using System.Data.SqlClient;

namespace MdcWebApi.Data
{
    interface IDbCommandTextProvider
    {
        string GetAllUsersText();
        string GetUserText();
        string GetUserGroupAuthorizationsText();
        string GetUserAuthorizationsText();
        string GetAllMachinesText(string device_name);
        string GetMachineStatusesText(int machine_id);
        string GetAllJobsText();
        string GetAllOperationsText();
        string GetAllPartsText();
        string GetAllDowntimeCodesText();
        string GetAllScrapCodesText();
        string GetAllCustomCommandsText();
        string GetStatsProductivityText(bool exclude_filter, int machine_id);
        string GetStatsMachineDowntimeText(bool exclude_filter, int machine_id);
        string AddEventText();
        string IsValidConnectedVersionText();
        string MakeParameterName(string name);
        /// <summary>
        /// Unlike the Get...Text members, this takes an already built DbCommand and not command
        /// text.
        /// </summary>
        int ExecuteReturningId(DbCommand cmd); 
        int GetDbVersionMin();
        int MakeIntFromReaderObject(DbDataReader rdr, string colname, int defaultval = 0);
        double MakeDoubleFromReaderObject(DbDataReader rdr, string colname, double defaultval = 0);
    }
}
