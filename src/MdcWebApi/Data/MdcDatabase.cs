/*
 * Static gateway the web API uses to read users with their permissions, machines, machine
 * statuses, jobs, operations, parts, code lists and statistics from the MDC database, and to write
 * event log rows. One private instance holds the connection settings and a provider-specific
 * IDbCommandTextProvider. Initialize sets both and must run before any other call. Each public
 * static method forwards to a private Do method and rethrows any failure as a DatabaseException
 * wrapping the original. The Do methods open their own connection, take SQL text and parameter
 * names from the provider, bind inputs as parameters and map reader rows into model objects.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using MdcWebApi.Models;

namespace MdcWebApi.Data
{
    public sealed class MdcDatabase
    {
        // Mdc Command Code #s
        public const int LOGON_TIME_CMD           =  4;
        /// <summary>
        /// These command numbers are not checked anywhere in this class; AddEvent passes whatever
        /// command id it is given straight to the database.
        /// </summary>
        public const int JOB_TIME_CMD             =  5;
        public const int PART_TIME_CMD            =  6;
        public const int OPERATION_TIME_CMD       =  7;
        public const int SETUP_TIME_CMD           =  8;
        public const int CYCLE_TIME_CMD           =  9;
        public const int TEARDOWN_TIME_CMD        = 10;
        public const int MACHINE_DOWNTIME_CMD     = 11;
        public const int USER_DOWNTIME_CMD        = 12;
        public const int GOOD_PART_COUNT_CMD      = 13;
        /// <summary>
        /// SCRAPPED_PART_CMD, 14, is the highest of these codes, and DoGetAllCustomCommands binds
        /// it as the MaxCommandCode parameter.
        /// </summary>
        public const int SCRAPPED_PART_CMD        = 14;
        // Command time codes
        public const int START_CODE = 0;
        /// <summary>
        /// AddEvent binds its time code unchanged as CommandTimeCode and does not check that it is
        /// one of these three values.
        /// </summary>
        public const int STOP_CODE  = 1;
        public const int CUSTOM_CODE = 2;
        // Required database versions
        public const int DBVERSION_SQL_V11 = 3100;
        public const int DBVERSION_ORACLE_V11 = 3267;
        public const int DBVERSION_ACCESS_V11 = 2926;
        // Date parameters are bound as text in the form the queries convert (Oracle: 'MM/DD/YYYY hh:mi:ss AM')
        public const string DATE_PARAMETER_FORMAT = "MM/dd/yyyy hh:mm:ss tt";
        //
        // Private members
        //
        // Create the one and only instance of this class here so that it is initialized upon startup.
        private static readonly MdcDatabase _instance = new MdcDatabase();
        //
        ConnectionStringSettings _settings;
        /// <summary>
        /// Chosen once by Initialize from the provider factory type. It supplies the query text,
        /// builds provider-specific parameter names, converts reader values, and performs the
        /// insert that returns a new id. Every query method below goes through it.
        /// </summary>
        IDbCommandTextProvider _cmdTextProvider;
        //
        // Constructor. Note that once the class is initialized it must be configured with the required database parameters.
        //
        MdcDatabase()
        {
            // empty so that class fields don't be be initialized until Initialize() is called
        }
        //
        //// Initialize
        //
        public static void Initialize(ConnectionStringSettings settings)
        {
            // The parameterless CreateConnection uses these stored settings for every later query.
            // Initialize has no try block, so if GetFactory rejects an unregistered ProviderName,
            // the exception reaches the caller as it is, not as a DatabaseException.
            _instance._settings = settings;
            //
            DbProviderFactory factory = DbProviderFactories.GetFactory(settings.ProviderName);
            //
            if (factory is System.Data.SqlClient.SqlClientFactory)
            {
                // Only the SqlClient and Oracle managed factory types select a text provider here;
                // Initialize assigns none for any other provider.
                _instance._cmdTextProvider = new SqlCommandTextProvider();
            }
            else if (factory is Oracle.ManagedDataAccess.Client.OracleClientFactory)
            {
                _instance._cmdTextProvider = new OracleCommandTextProvider();
            }
        }
        //
        //// CreateConnection
        //
        // Creates connection object but doesn't open it.
        //
        public static DbConnection CreateConnection()
        {
            // Uses the settings saved by Initialize. Before Initialize runs they are null, and the
            // overload below then reports the failure as a DatabaseException.
            return CreateConnection(_instance._settings);
        }
        //
        public static DbConnection CreateConnection(ConnectionStringSettings settings)
        {
            try
            {
                // Any failure here, such as a provider name with no registered factory or a
                // connection string the provider rejects, is rethrown as a DatabaseException with
                // the cause as its inner exception. The connection comes back closed, so callers
                // open and dispose it themselves.
                DbProviderFactory factory = DbProviderFactories.GetFactory(settings.ProviderName);
                //
                DbConnection connection = factory.CreateConnection();
                connection.ConnectionString = settings.ConnectionString;
                //
                return connection;
            }
            catch (Exception ex)
            {
                throw new DatabaseException("Could not create connection to database.", ex);
            }
        }
        //
        //// GetAllUsers
        //
        public static IEnumerable<User> GetAllUsers()
        {
            // The same wrapper shape is used by every public query below. A failure raised inside
            // CreateConnection is already a DatabaseException and gets wrapped a second time, so
            // the original cause can sit two InnerException levels down.
            try
            {
                return _instance.DoGetAllUsers();
            }
            catch (Exception ex)
            {
                // The message is the same for every query; the specific cause is found only in
                // InnerException.
                throw new DatabaseException("Request to database failed.", ex);
            }
        }
        //
        IEnumerable<User> DoGetAllUsers()
        {
            // Rows are collected into a list while the reader is open, so the returned sequence is
            // complete and does not depend on the connection, which the using block disposes
            // before returning.
            List<User> users = new List<User>();
            //
            using (DbConnection connection = CreateConnection())
            {
                // Open can throw, for example on a server that cannot be reached; the using block
                // still disposes the connection, and GetAllUsers reports the failure as a
                // DatabaseException.
                connection.Open();
                //
                string cmd_text = _cmdTextProvider.GetAllUsersText();
                //
                DbCommand command = connection.CreateCommand();
                command.CommandText = cmd_text;
                //
                using (DbDataReader dataReader = command.ExecuteReader())
                {
                    while(dataReader.Read())
                    {
                        // A DBNull text column still ends as an empty string, because
                        // DBNull.Value.ToString returns one. user_id goes through
                        // MakeIntFromReaderObject with 0 as its fallback value.
                        var user = new User
                                   {
                                       id        = (dataReader["user_id"]    != null ? _cmdTextProvider.MakeIntFromReaderObject(dataReader, "user_id", 0) : 0),
                                       name      = (dataReader["user_name"]  != null ? dataReader["user_name"].ToString()    : ""),
                                       firstName = (dataReader["first_name"] != null ? dataReader["first_name"].ToString() : ""),
                                       lastName  = (dataReader["last_name"]  != null ? dataReader["last_name"].ToString()  : ""),
                                   };
                        users.Add(user);
                    }
                }
            }
            //
            return users;
        }
        //
        //// GetUser
        //
        public static UserAuthorizations GetUser(string userName)
        {
            try
            {
                return _instance.DoGetUser(userName);
            }
            catch (Exception ex)
            {
                throw new DatabaseException("Request to database failed.", ex);
            }
        }
        //
        UserAuthorizations DoGetUser(string userName)
        {
            // Stays null unless the first query returns a row. In that case the method returns
            // null right after the first query, without running either permission query. With
            // several matching rows, the loop keeps the last one.
            UserAuthorizations user = null;
            //
            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                //
                string cmd_text = _cmdTextProvider.GetUserText();
                //
                DbCommand command = connection.CreateCommand();
                command.CommandText = cmd_text;
                //
                DbParameter userNameParam = command.CreateParameter();
                // MakeParameterName turns the logical name into the form the provider's query text
                // expects, so the same binding code serves both the SQL Server and the Oracle text
                // providers.
                userNameParam.ParameterName = _cmdTextProvider.MakeParameterName("UserName");
                userNameParam.Value         = userName;
                userNameParam.DbType        = DbType.String;
                command.Parameters.Add(userNameParam);
                //
                using (DbDataReader dataReader = command.ExecuteReader())
                {
                    while(dataReader.Read())
                    {
                        // The password column is copied into authKey as read, with no
                        // transformation in this method.
                        user = new UserAuthorizations
                               {
                                   id      = dataReader["user_id"]    != null ? _cmdTextProvider.MakeIntFromReaderObject(dataReader, "user_id", 0) : 0,
                                   name    = dataReader["user_name"]  != null ? dataReader["user_name"].ToString()    : "",
                                   authKey = dataReader["password"]   != null ? dataReader["password"].ToString()    : "",
                               };
                    }
                }
                //
                if (user == null) return null;
                //
                HashSet<int> allowed_codes = new HashSet<int>();    // HashSet so we only get unique codes. A user with multiple groups could return duplicates
                //
                string group_cmd_text = _cmdTextProvider.GetUserGroupAuthorizationsText();      // gets code #s limited by allowed groups/users tables
                //
                command = connection.CreateCommand();
                // A new command is created for each query on the same open connection, so each
                // command carries only its own UserId parameter.
                command.CommandText = group_cmd_text;
                //
                userNameParam = command.CreateParameter();
                // Bound to the numeric id read by the first query, not to the user name passed in,
                // so both permission queries match on user id.
                userNameParam.ParameterName = _cmdTextProvider.MakeParameterName("UserId");
                userNameParam.Value         = user.id;
                userNameParam.DbType        = DbType.Int32;
                command.Parameters.Add(userNameParam);
                //
                using (DbDataReader dataReader = command.ExecuteReader())
                {
                    // Each object_code is converted with 0 as the fallback value, and the result
                    // joins the set like any other code.
                    while(dataReader.Read())
                    {
                        // add code result to Hashset so that there are no duplicates.
                        allowed_codes.Add(_cmdTextProvider.MakeIntFromReaderObject(dataReader, "object_code", 0));
                    }
                }
                //
                string user_cmd_text = _cmdTextProvider.GetUserAuthorizationsText();    // gets specific code #s directly for this user
                //
                command = connection.CreateCommand();
                // Codes granted directly to the user go into the same set as the group codes, so a
                // code granted both ways is kept once. For example, group codes 3 and 5 plus user
                // codes 5 and 7 give three permissions: 3, 5 and 7.
                command.CommandText = user_cmd_text;
                //
                userNameParam = command.CreateParameter();
                userNameParam.ParameterName = _cmdTextProvider.MakeParameterName("UserId");
                userNameParam.Value         = user.id;
                userNameParam.DbType        = DbType.Int32;
                command.Parameters.Add(userNameParam);
                //
                using (DbDataReader dataReader = command.ExecuteReader())
                {
                    while(dataReader.Read())
                    {
                        // add code result to Hashset so that there are no duplicates.
                        allowed_codes.Add(_cmdTextProvider.MakeIntFromReaderObject(dataReader, "object_code", 0));
                    }
                }
                // add array of permissions to the user object.
                user.permissions = new int[allowed_codes.Count];
                // The array length equals the number of distinct codes. Element order follows
                // HashSet enumeration, which is not a sorted order.
                allowed_codes.CopyTo(user.permissions);
            }
            //
            return user;
        }
        //
        public static string GetStatusString(int status_code)
        {
            switch (status_code)
            {
                case 0:
                    return "Idle";
                case 1:
                    return "Setup";
                case 2:
                    return "Cycling";
                case 3:
                    return "Down";
                case 4:
                    return "Teardown";
                // Any other value gives Unknown, including the -1 fallback that
                // DoGetMachineStatuses uses for status_code. For example, 2 gives Cycling and 7
                // gives Unknown.
                default:
                    return "Unknown";
            }
        }
        //
        //// GetAllMachines
        //
        public static IEnumerable<Machine> GetAllMachines(string device_name)
        {
            try
            {
                return _instance.DoGetAllMachines(device_name);
            }
            catch (Exception ex)
            {
                throw new DatabaseException("Request to database failed.", ex);
            }
        }
        //
        IEnumerable<Machine> DoGetAllMachines(string device_name)
        {
            List<Machine> machines = new List<Machine>();
            //
            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                //
                string cmd_text = _cmdTextProvider.GetAllMachinesText(device_name);
                //
                DbCommand command = connection.CreateCommand();
                command.CommandText = cmd_text;
                //
                if (device_name != null)
                {
                    // DeviceName is bound only when device_name is not null, in step with the text
                    // that GetAllMachinesText returned for the same value. An empty string is not
                    // null, so it is still bound.
                    DbParameter nameParam = command.CreateParameter();
                    nameParam.ParameterName = _cmdTextProvider.MakeParameterName("DeviceName");
                    nameParam.Value         = device_name;
                    nameParam.DbType        = DbType.String;
                    command.Parameters.Add(nameParam);
                }
                //
                using (DbDataReader dataReader = command.ExecuteReader())
                {
                    while(dataReader.Read())
                    {
                        // status_code falls back to -1, which keeps a missing status apart from 0,
                        // the value GetStatusString labels Idle. status_date is checked with
                        // IsDBNull before the DateTime cast, which would fail on DBNull. It is
                        // then written in the round-trip format "o", or left as an empty string.
                        var machine = new Machine
                            {
                                id         = _cmdTextProvider.MakeIntFromReaderObject(dataReader, "machine_id", 0),
                                number     = dataReader["machine_number"]  != null ? dataReader["machine_number"].ToString() : "",
                                name       = dataReader["machine_name"]    != null ? dataReader["machine_name"].ToString() : "",
                                statusCode = _cmdTextProvider.MakeIntFromReaderObject(dataReader, "status_code", -1),
                                statusDate = dataReader.IsDBNull(dataReader.GetOrdinal("status_date")) ? "" : ((DateTime)dataReader["status_date"]).ToString("o"),
                            };
                        machines.Add(machine);
                    }
                }
            }
            //
            return machines;
        }
        //
        //// GetAllMachineStatuses
        //
        public static IEnumerable<MachineStatus> GetAllMachineStatuses()
        {
            try
            {
                // -1 asks DoGetMachineStatuses for all machines, because it binds no MachineId
                // parameter for a negative id.
                return _instance.DoGetMachineStatuses(-1);
            }
            catch (Exception ex)
            {
                throw new DatabaseException("Request to database failed.", ex);
            }
        }
        //
        public static MachineStatus GetMachineStatus(int machineId)
        {
            try
            {
                // An empty result gives null rather than an exception; otherwise only the first
                // row is returned, even if the query yields more.
                IEnumerable<MachineStatus> statuses = _instance.DoGetMachineStatuses(machineId);
                if (statuses.Count() > 0) return statuses.First();
                return null;
            }
            catch (Exception ex)
            {
                throw new DatabaseException("Request to database failed.", ex);
            }
        }
        //
        IEnumerable<MachineStatus> DoGetMachineStatuses(int machineId)
        {
            List<MachineStatus> statuses = new List<MachineStatus>();
            //
            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                //
                string cmd_text = _cmdTextProvider.GetMachineStatusesText(machineId);
                //
                DbCommand command = connection.CreateCommand();
                command.CommandText = cmd_text;
                //
                if (machineId >= 0)
                {
                // The statistics queries bind MachineId only for ids above 0, but this method also
                // binds it for 0.
                DbParameter idParam = command.CreateParameter();
                idParam.ParameterName = _cmdTextProvider.MakeParameterName("MachineId");
                idParam.Value         = machineId;
                idParam.DbType        = DbType.Int32;
                command.Parameters.Add(idParam);
                }
                //
                using (DbDataReader dataReader = command.ExecuteReader())
                {
                    while(dataReader.Read())
                    {
                        // status_code is read twice: once as the raw number and once turned into a
                        // label by GetStatusString. Fields without a null test, such as
                        // machine_number and machine_name, still become empty strings for DBNull.
                        // A column name missing from the result makes the reader indexer throw,
                        // which the caller sees as a DatabaseException.
                        var status = new MachineStatus
                        {
                            id             = _cmdTextProvider.MakeIntFromReaderObject(dataReader, "machine_id", 0),
                            number         = dataReader["machine_number"].ToString(),
                            name           = dataReader["machine_name"].ToString(),
                            statusCode     = _cmdTextProvider.MakeIntFromReaderObject(dataReader, "status_code", -1),
                            status         = GetStatusString(_cmdTextProvider.MakeIntFromReaderObject(dataReader, "status_code", -1)),
                            since          = dataReader.IsDBNull(dataReader.GetOrdinal("status_date")) ? "" : ((DateTime)dataReader["status_date"]).ToString("o"),
                            statusSeconds  = _cmdTextProvider.MakeIntFromReaderObject(dataReader, "status_secs", 0),
                            goodParts      = _cmdTextProvider.MakeIntFromReaderObject(dataReader, "good_count", 0),
                            scrappedParts  = _cmdTextProvider.MakeIntFromReaderObject(dataReader, "scrapped_count", 0),
                            userId         = _cmdTextProvider.MakeIntFromReaderObject(dataReader, "user_id", 0),
                            userName       = dataReader["user_name"]  != null ? dataReader["user_name"].ToString()  : "",
                            firstName      = dataReader["first_name"] != null ? dataReader["first_name"].ToString() : "",
                            lastName       = dataReader["last_name"]  != null ? dataReader["last_name"].ToString()  : "",
                            partNumber     = dataReader["part_number"] != null ? dataReader["part_number"].ToString() : "",
                            partName       = dataReader["part_name"]   != null ? dataReader["part_name"].ToString() : "",
                            jobNumber      = dataReader["job_number"]  != null ? dataReader["job_number"].ToString() : "",
                            jobName        = dataReader["job_name"]    != null ? dataReader["job_name"].ToString() : "",
                            operationNumber = dataReader["op_number"]   != null ? dataReader["op_number"].ToString() : "",
                            operationName   = dataReader["op_name"]     != null ? dataReader["op_name"].ToString() : "",
                            machineDowntimeCode   = dataReader["machine_down_code"] != null ? dataReader["machine_down_code"].ToString() : "",
                            machineDowntimeNumber = dataReader["machine_down_number"] != null ? dataReader["machine_down_number"].ToString() : "",
                            machineDowntimeName   = dataReader["machine_down_name"] != null ? dataReader["machine_down_name"].ToString() : "",
                            userDowntimeCode   = dataReader["user_down_code"] != null ? dataReader["user_down_code"].ToString() : "",
                            userDowntimeNumber = dataReader["user_down_number"] != null ? dataReader["user_down_number"].ToString() : "",
                            userDowntimeName   = dataReader["user_down_name"] != null ? dataReader["user_down_name"].ToString() : ""
                        };
                        statuses.Add(status);
                    }
                }
            }
            //
            return statuses;
        }
        //
        //// GetAllJobs
        //
        public static IEnumerable<Job> GetAllJobs()
        {
            try
            {
                return _instance.DoGetAllJobs();
            }
            catch (Exception ex)
            {
                throw new DatabaseException("Request to database failed.", ex);
            }
        }
        //
        IEnumerable<Job> DoGetAllJobs()
        {
            List<Job> jobs = new List<Job>();
            //
            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                //
                string cmd_text = _cmdTextProvider.GetAllJobsText();
                //
                DbCommand command = connection.CreateCommand();
                command.CommandText = cmd_text;
                //
                using (DbDataReader dataReader = command.ExecuteReader())
                {
                    while(dataReader.Read())
                    {
                        // The Job built here has id, number and name members, so it is not the
                        // Domain Job entity, whose members are JobId, JobNumber, JobName and the
                        // others.
                        var job = new Job
                                      {
                                          id     = _cmdTextProvider.MakeIntFromReaderObject(dataReader, "job_id", 0),
                                          number = dataReader["job_number"]  != null ? dataReader["job_number"].ToString() : "",
                                          name   = dataReader["job_name"]    != null ? dataReader["job_name"].ToString() : "",
                                      };
                        jobs.Add(job);
                    }
                }
            }
            //
            return jobs;
        }
        //
        //// GetAllOperations
        //
        public static IEnumerable<Operation> GetAllOperations()
        {
            try
            {
                return _instance.DoGetAllOperations();
            }
            catch (Exception ex)
            {
                throw new DatabaseException("Request to database failed.", ex);
            }
        }
        //
        IEnumerable<Operation> DoGetAllOperations()
        {
            List<Operation> operations = new List<Operation>();
            //
            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                //
                string cmd_text = _cmdTextProvider.GetAllOperationsText();
                //
                DbCommand command = connection.CreateCommand();
                command.CommandText = cmd_text;
                //
                using (DbDataReader dataReader = command.ExecuteReader())
                {
                    while(dataReader.Read())
                    {
                        // op_id falls back to 0, and the two text columns become empty strings
                        // when they hold DBNull.
                        var op = new Operation
                                     {
                                         id     = _cmdTextProvider.MakeIntFromReaderObject(dataReader, "op_id", 0),
                                         number = dataReader["op_number"]  != null ? dataReader["op_number"].ToString() : "",
                                         name   = dataReader["op_name"]    != null ? dataReader["op_name"].ToString() : "",
                                     };
                        operations.Add(op);
                    }
                }
            }
            //
            return operations;
        }
        //
        //// GetAllParts
        //
        public static IEnumerable<Part> GetAllParts()
        {
            try
            {
                return _instance.DoGetAllParts();
            }
            catch (Exception ex)
            {
                throw new DatabaseException("Request to database failed.", ex);
            }
        }
        //
        IEnumerable<Part> DoGetAllParts()
        {
            List<Part> parts = new List<Part>();
            //
            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                //
                string cmd_text = _cmdTextProvider.GetAllPartsText();
                //
                DbCommand command = connection.CreateCommand();
                command.CommandText = cmd_text;
                //
                using (DbDataReader dataReader = command.ExecuteReader())
                {
                    while(dataReader.Read())
                    {
                        // type is taken from the type_name column as text, whereas
                        // DowntimeCode.type below is read as an int.
                        var part = new Part
                                     {
                                         id     = _cmdTextProvider.MakeIntFromReaderObject(dataReader, "part_id", 0),
                                         number = dataReader["part_number"]  != null ? dataReader["part_number"].ToString() : "",
                                         name   = dataReader["part_name"]    != null ? dataReader["part_name"].ToString() : "",
                                         type   = dataReader["type_name"]    != null ? dataReader["type_name"].ToString() : "",
                                     };
                        parts.Add(part);
                    }
                }
            }
            //
            return parts;
        }
        //
        //// GetAllDowntimeCodes
        //
        public static IEnumerable<DowntimeCode> GetAllDowntimeCodes(int type_code)
        {
            try
            {
                return _instance.DoGetAllDowntimeCodes(type_code);
            }
            catch (Exception ex)
            {
                throw new DatabaseException("Request to database failed.", ex);
            }
        }
        //
        IEnumerable<DowntimeCode> DoGetAllDowntimeCodes(int type_code)
        {
            List<DowntimeCode> codes = new List<DowntimeCode>();
            //
            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                //
                string cmd_text = _cmdTextProvider.GetAllDowntimeCodesText();
                //
                DbCommand command = connection.CreateCommand();
                command.CommandText = cmd_text;
                //
                DbParameter typeParam = command.CreateParameter();
                // The query text receives two parameters: the requested type and the
                // DowntimeCode.CODE_TYPE_BOTH constant. Which rows match is decided by
                // GetAllDowntimeCodesText.
                typeParam.ParameterName = _cmdTextProvider.MakeParameterName("TypeCode");
                typeParam.Value         = type_code;
                typeParam.DbType        = DbType.Int32;
                command.Parameters.Add(typeParam);
                //
                DbParameter userDTParam = command.CreateParameter();
                userDTParam.ParameterName = _cmdTextProvider.MakeParameterName("BothTypes");
                userDTParam.Value         = DowntimeCode.CODE_TYPE_BOTH;
                userDTParam.DbType        = DbType.Int32;
                command.Parameters.Add(userDTParam);
                //
                using (DbDataReader dataReader = command.ExecuteReader())
                {
                    while(dataReader.Read())
                    {
                        // type is converted to an int with 0 as the fallback value, while
                        // code_number and code_name stay text.
                        var code = new DowntimeCode
                                   {
                                       id     = _cmdTextProvider.MakeIntFromReaderObject(dataReader, "code_id", 0),
                                       number = dataReader["code_number"]  != null ? dataReader["code_number"].ToString() : "",
                                       name   = dataReader["code_name"]    != null ? dataReader["code_name"].ToString() : "",
                                       type   = _cmdTextProvider.MakeIntFromReaderObject(dataReader, "type_code", 0),
                                   };
                        codes.Add(code);
                    }
                }
            }
            //
            return codes;
        }
        //
        //// GetAllScrapCodes
        //
        public static IEnumerable<ScrapCode> GetAllScrapCodes()
        {
            try
            {
                return _instance.DoGetAllScrapCodes();
            }
            catch (Exception ex)
            {
                throw new DatabaseException("Request to database failed.", ex);
            }
        }
        //
        IEnumerable<ScrapCode> DoGetAllScrapCodes()
        {
            List<ScrapCode> codes = new List<ScrapCode>();
            //
            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                //
                string cmd_text = _cmdTextProvider.GetAllScrapCodesText();
                //
                DbCommand command = connection.CreateCommand();
                command.CommandText = cmd_text;
                //
                using (DbDataReader dataReader = command.ExecuteReader())
                {
                    while(dataReader.Read())
                    {
                        // code_number is converted without a null test, but a DBNull value still
                        // gives an empty string through ToString.
                        var code = new ScrapCode
                                   {
                                       id     = _cmdTextProvider.MakeIntFromReaderObject(dataReader, "code_id", 0),
                                       number = dataReader["code_number"].ToString(),
                                       name   = dataReader["code_name"]  != null ? dataReader["code_name"].ToString() : "",
                                   };
                        codes.Add(code);
                    }
                }
            }
            //
            return codes;
        }
        //
        //// GetAllCustomCommands
        //
        public static IEnumerable<CustomCommand> GetAllCustomCommands()
        {
            try
            {
                return _instance.DoGetAllCustomCommands();
            }
            catch (Exception ex)
            {
                throw new DatabaseException("Request to database failed.", ex);
            }
        }
        //
        IEnumerable<CustomCommand> DoGetAllCustomCommands()
        {
            List<CustomCommand> commands = new List<CustomCommand>();
            //
            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                //
                string cmd_text = _cmdTextProvider.GetAllCustomCommandsText();
                //
                DbCommand command = connection.CreateCommand();
                command.CommandText = cmd_text;
                //
                DbParameter typeParam = command.CreateParameter();
                typeParam.ParameterName = _cmdTextProvider.MakeParameterName("CustomType");
                // CustomType is always bound as 0 and MaxCommandCode as SCRAPPED_PART_CMD, 14.
                // This method takes no arguments, so callers cannot change either value.
                typeParam.Value         = 0;
                typeParam.DbType        = DbType.Int32;
                command.Parameters.Add(typeParam);
                //
                DbParameter cmdCodeParam = command.CreateParameter();
                cmdCodeParam.ParameterName = _cmdTextProvider.MakeParameterName("MaxCommandCode");
                cmdCodeParam.Value         = MdcDatabase.SCRAPPED_PART_CMD;
                cmdCodeParam.DbType        = DbType.Int32;
                command.Parameters.Add(cmdCodeParam);
                //
                using (DbDataReader dataReader = command.ExecuteReader())
                {
                    while(dataReader.Read())
                    {
                        var command_code = new CustomCommand
                                   {
                                       id     = _cmdTextProvider.MakeIntFromReaderObject(dataReader, "command_id", 0),
                                       number = dataReader["command_number"]  != null ? dataReader["command_number"].ToString() : "",
                                       name   = dataReader["command_name"]    != null ? dataReader["command_name"].ToString() : "",
                                   };
                        commands.Add(command_code);
                    }
                }
            }
            //
            return commands;
        }
        //
        //// GetStatsProductivity
        //
        public static IEnumerable<ProductivityStats> GetStatsProductivity(string start_date, string end_date, bool exclude_filter = false, int machine_id = 0)
        {
            // The dates arrive as strings and are parsed inside the Do method, so an unparseable
            // date also reaches the caller as a DatabaseException.
            try
            {
                return _instance.DoGetStatsProductivity(start_date, end_date, exclude_filter, machine_id);
            }
            catch (Exception ex)
            {
                throw new DatabaseException("Request to database failed.", ex);
            }
        }
        //
        IEnumerable<ProductivityStats> DoGetStatsProductivity(string start_date, string end_date, bool exclude_filter = false, int machine_id = 0)
        {
            List<ProductivityStats> stats = new List<ProductivityStats>();
            //
            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                //
                string cmd_text = _cmdTextProvider.GetStatsProductivityText(exclude_filter, machine_id);
                //
                DbCommand command = connection.CreateCommand();
                // exclude_filter and machine_id select the query text. machine_id also decides
                // below whether a MachineId parameter exists, so the text and the bound parameters
                // stay in step.
                command.CommandText = cmd_text;
                // date check
                DateTime start_time_stamp = Convert.ToDateTime(start_date);
                // Convert.ToDateTime parses with the current culture, so the accepted input form
                // depends on the server culture. An unparseable string throws FormatException, and
                // a null string gives DateTime.MinValue. Both happen before the command runs.
                DateTime end_time_stamp   = Convert.ToDateTime(end_date);
                //
                start_date = start_time_stamp.ToString(DATE_PARAMETER_FORMAT, CultureInfo.InvariantCulture);
                // Both values are re-formatted with InvariantCulture into DATE_PARAMETER_FORMAT,
                // so a time part of 14:05:09 is sent as 02:05:09 PM whatever the server culture
                // is. The dates reach the database as DbType.String, not as DbType.DateTime.
                end_date   = end_time_stamp.ToString(DATE_PARAMETER_FORMAT, CultureInfo.InvariantCulture);
                //
                DbParameter startDateParam = command.CreateParameter();
                startDateParam.ParameterName = _cmdTextProvider.MakeParameterName("StartDate");
                startDateParam.Value         = start_date;
                startDateParam.DbType        = DbType.String;
                command.Parameters.Add(startDateParam);
                //
                DbParameter endDateParam = command.CreateParameter();
                endDateParam.ParameterName = _cmdTextProvider.MakeParameterName("EndDate");
                endDateParam.Value         = end_date;
                endDateParam.DbType        = DbType.String;
                command.Parameters.Add(endDateParam);
                //
                if (machine_id > 0)
                {
                    // MachineId is bound only for ids above 0. The default of 0 binds no machine
                    // parameter, in step with the text chosen for machine_id 0.
                    DbParameter machineIdParam = command.CreateParameter();
                    machineIdParam.ParameterName = _cmdTextProvider.MakeParameterName("MachineId");
                    machineIdParam.Value         = machine_id;
                    machineIdParam.DbType        = DbType.Int32;
                    command.Parameters.Add(machineIdParam);
                }
                //
                using (DbDataReader dataReader = command.ExecuteReader())
                {
                    while(dataReader.Read())
                    {
                        // Each value is converted to a double with 0 as the fallback value. The
                        // names IT, CT, ST, PLANNED_DT, UNPLANNED_DT and TDT must match the
                        // aliases produced by GetStatsProductivityText.
                        var stat = new ProductivityStats
                                   {
                                       idleTime          = _cmdTextProvider.MakeDoubleFromReaderObject(dataReader, "IT", 0),
                                       cycleTime         = _cmdTextProvider.MakeDoubleFromReaderObject(dataReader, "CT", 0),     // CycleTime,
                                       setupTime         = _cmdTextProvider.MakeDoubleFromReaderObject(dataReader, "ST", 0),     // SetupTime,
                                       plannedDownTime   = _cmdTextProvider.MakeDoubleFromReaderObject(dataReader, "PLANNED_DT", 0),   // PlannedDownTime
                                       unplannedDownTime = _cmdTextProvider.MakeDoubleFromReaderObject(dataReader, "UNPLANNED_DT", 0), // UnplannedDownTime
                                       teardownTime      = _cmdTextProvider.MakeDoubleFromReaderObject(dataReader, "TDT", 0),    // TeardownTime
                                   };
                        stats.Add(stat);
                    }
                }
            }
            //
            return stats;
        }
        //
        //// GetStatsMachineDowntime
        //
        public static IEnumerable<MachineDowntimeStats> GetStatsMachineDowntime(string start_date, string end_date, bool exclude_filter = false, int machine_id = 0)
        {
            try
            {
                return _instance.DoGetStatsMachineDowntime(start_date, end_date, exclude_filter, machine_id);
            }
            catch (Exception ex)
            {
                throw new DatabaseException("Request to database failed.", ex);
            }
        }
        //
        IEnumerable<MachineDowntimeStats> DoGetStatsMachineDowntime(string start_date, string end_date, bool exclude_filter = false, int machine_id = 0)
        {
            List<MachineDowntimeStats> stats = new List<MachineDowntimeStats>();
            //
            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                //
                string cmd_text = _cmdTextProvider.GetStatsMachineDowntimeText(exclude_filter, machine_id);
                //
                DbCommand command = connection.CreateCommand();
                // Dates and machine id are handled as in DoGetStatsProductivity: parsed with the
                // current culture, re-sent as invariant text, and MachineId is bound only for ids
                // above 0.
                command.CommandText = cmd_text;
                // date check
                DateTime start_time_stamp = Convert.ToDateTime(start_date);
                DateTime end_time_stamp   = Convert.ToDateTime(end_date);
                //
                start_date = start_time_stamp.ToString(DATE_PARAMETER_FORMAT, CultureInfo.InvariantCulture);
                end_date   = end_time_stamp.ToString(DATE_PARAMETER_FORMAT, CultureInfo.InvariantCulture);
                //
                DbParameter startDateParam = command.CreateParameter();
                startDateParam.ParameterName = _cmdTextProvider.MakeParameterName("StartDate");
                startDateParam.Value         = start_date;
                startDateParam.DbType        = DbType.String;
                command.Parameters.Add(startDateParam);
                //
                DbParameter endDateParam = command.CreateParameter();
                endDateParam.ParameterName = _cmdTextProvider.MakeParameterName("EndDate");
                endDateParam.Value         = end_date;
                endDateParam.DbType        = DbType.String;
                command.Parameters.Add(endDateParam);
                //
                if (machine_id > 0)
                {
                    DbParameter machineIdParam = command.CreateParameter();
                    machineIdParam.ParameterName = _cmdTextProvider.MakeParameterName("MachineId");
                    machineIdParam.Value         = machine_id;
                    machineIdParam.DbType        = DbType.Int32;
                    command.Parameters.Add(machineIdParam);
                }
                //
                using (DbDataReader dataReader = command.ExecuteReader())
                {
                    while(dataReader.Read())
                    {
                        // DOWNTIME_COST is checked with IsDBNull and gives 0 when NULL, before any
                        // conversion is attempted. DOWNTIME_CODE_NUMBER and DOWNTIME_CODE_NAME are
                        // converted directly and become empty strings for DBNull.
                        var stat = new MachineDowntimeStats
                                   {
                                       downTimeCodeId     = _cmdTextProvider.MakeIntFromReaderObject(dataReader, "DOWNTIME_CODE_ID", 0),
                                       downTimeCodeNumber = dataReader["DOWNTIME_CODE_NUMBER"].ToString(),
                                       downTimeCodeName   = dataReader["DOWNTIME_CODE_NAME"].ToString(),
                                       downTime           = _cmdTextProvider.MakeDoubleFromReaderObject(dataReader, "DOWNTIME", 0),
                                       downTimeCost       = dataReader.IsDBNull(dataReader.GetOrdinal("DOWNTIME_COST")) ? 0d : _cmdTextProvider.MakeDoubleFromReaderObject(dataReader, "DOWNTIME_COST", 0),
                                   };
                        stats.Add(stat);
                    }
                }
            }
            //
            return stats;
        }
        //
        //// AddEvent
        //
        public static EventLogEntry AddEvent(int machine_id, int command, int command_time_code, string parms)
        {
            try
            {
                return _instance.DoAddEvent(machine_id, command, command_time_code, parms);
            }
            catch (Exception ex)
            {
                throw new DatabaseException("Request to database failed.", ex);
            }
        }
        //
        EventLogEntry DoAddEvent(int machine_id, int command_id, int command_time_code, string parms)
        {
            int new_id = 0;
            //
            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                //
                string cmd_text = _cmdTextProvider.AddEventText();
                //
                DbCommand command = connection.CreateCommand();
                command.CommandText = cmd_text;
                //
                DbParameter commandParam = command.CreateParameter();
                commandParam.ParameterName = _cmdTextProvider.MakeParameterName("CommandId");
                // Parameters are added in the order command, machine, time code, parms. If the
                // provider binds by position rather than by name, this order must match the
                // placeholders in AddEventText.
                commandParam.Value         = command_id;
                commandParam.DbType        = DbType.Int32;
                command.Parameters.Add(commandParam);
                //
                DbParameter machineParam = command.CreateParameter();
                machineParam.ParameterName = _cmdTextProvider.MakeParameterName("MachineId");
                machineParam.Value         = machine_id;
                machineParam.DbType        = DbType.Int32;
                command.Parameters.Add(machineParam);
                //
                DbParameter timeParam = command.CreateParameter();
                timeParam.ParameterName = _cmdTextProvider.MakeParameterName("CommandTimeCode");
                timeParam.Value         = command_time_code;
                timeParam.DbType        = DbType.Int32;
                command.Parameters.Add(timeParam);
                //
                DbParameter parmsParam = command.CreateParameter();
                parmsParam.ParameterName = _cmdTextProvider.MakeParameterName("Parms");
                // A null parms is stored as DBNull.Value. The (object) cast lets the conditional
                // combine a string and DBNull into one type.
                parmsParam.Value         = parms != null ? (object)parms : DBNull.Value;
                parmsParam.DbType        = DbType.String;
                command.Parameters.Add(parmsParam);
                //
                new_id = _cmdTextProvider.ExecuteReturningId(command);
            }
            //
            if (new_id > 0)
            {
                // Only a positive id counts as success; 0 or a negative id from ExecuteReturningId
                // returns null instead of throwing. The entry echoes the inputs, except parms,
                // which is not copied back.
                EventLogEntry entry = new EventLogEntry
                                      {
                                          id = new_id,
                                          commandId = command_id,
                                          machineId = machine_id,
                                          commandTimeCode = command_time_code,
                                      };
                return entry;
            }
            else
            {
                return null;
            }
        }
        //
        //// IsValidVersion
        //
        public static bool IsValidVersion()
        {
            try
            {
                return _instance.DoIsValidVersion();
            }
            catch (Exception ex)
            {
                throw new DatabaseException("Request to database failed.", ex);
            }
        }
        //
        bool DoIsValidVersion()
        {
            bool valid = false;
            //
            using (DbConnection connection = CreateConnection())
            {
                // Open sits outside the try in IsValidConnectedVersion, so a server that cannot be
                // reached throws and surfaces as a DatabaseException, while a failing version
                // query only gives false.
                connection.Open();
                //
                valid = IsValidConnectedVersion(connection);
            }
            //
            return valid;
        }
        //
        //// IsValidConnectedVersion
        //
        public static bool IsValidConnectedVersion(DbConnection openConnection)
        {
            // Works on a connection the caller has already opened, and neither opens nor closes
            // it. It reads the text provider from the single instance, so Initialize must have run
            // first.
            bool valid = false;
            //
            string cmd_text = _instance._cmdTextProvider.IsValidConnectedVersionText();
            //
            DbCommand command = openConnection.CreateCommand();
            command.CommandText = cmd_text;
            //
            DbParameter dbVerParam = command.CreateParameter();
            dbVerParam.ParameterName = _instance._cmdTextProvider.MakeParameterName("DBVersion");
            // The minimum comes from the provider's GetDbVersionMin and is bound as an Int32, for
            // the version query text to compare against.
            dbVerParam.Value         = _instance._cmdTextProvider.GetDbVersionMin();
            dbVerParam.DbType        = DbType.Int32;
            command.Parameters.Add(dbVerParam);
            //
            DbDataReader dataReader;
            // Any exception while executing the command is treated as an invalid version and
            // returns false instead of throwing. Failures earlier in this method, such as building
            // the parameter, still propagate to the caller.
            try
            {
                dataReader = command.ExecuteReader();
            }
            catch (Exception)
            {
                return false;
            }
            //
            using (dataReader)
            {
                // The result rests only on whether the query returned at least one row; no column
                // is read, so the whole version comparison is left to the query text.
                if (dataReader.HasRows) valid = true;
            }
            //
            return valid;
        }
    }
}
