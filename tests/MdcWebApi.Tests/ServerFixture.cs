using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

namespace MdcWebApi.Tests
{
    /// <summary>
    /// The server as the service starts it: Startup.StartServer with a configuration file that names the
    /// SQL Server stand-in (MDC_SQL_CONNECTION, set by stubs/SqlServer/with-sqlserver.sh), over rows put in
    /// through the stand-in, with the installation folder found through the registry.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// Read once for the whole run; it is null unless the environment sets it.
        /// </summary>
        public static readonly string Connection = Environment.GetEnvironmentVariable("MDC_SQL_CONNECTION");
        /// <summary>
        /// The folder is unique per fixture, so two fixtures never share a registry, configuration
        /// files or static files.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "mdc-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string StaticFolder;
        public HttpClient Client { get; private set; }
        /// <summary>
        /// The mode the server runs in, or null while it is stopped.
        /// </summary>
        private string _authMode;

        /// <summary>
        /// The constructor fills {0} with the time an hour ago through string.Format, so any
        /// literal brace added here would break the format. Alice gets object 1 through her group's
        /// SID 20 and object 2 through her own SID 10, while bob, SID 11, has no ACL row. Only
        /// machine 2 has a PC row. Machine data row 2 leaves SHIFT_ID and its user, job, part and
        /// op NULL.
        /// </summary>
        const string Seed = @"
            INSERT INTO T_SFC_USER (USER_ID, USER_NAME, LAST_NAME, FIRST_NAME, PASSWORD, SID, STATUS_CODE) VALUES
                (1, 'alice', 'Adams', 'Alice', 'pw', 10, 1), (2, 'bob', 'Brown', 'Bob', 'pw', 11, 1);
            INSERT INTO T_SFC_USERGROUP (USERGROUP_ID, SID) VALUES (1, 20);
            INSERT INTO T_SFC_USER_PER_USERGROUP (USER_ID, USERGROUP_ID) VALUES (1, 1);
            INSERT INTO T_SFC_OBJECT (OBJECT_ID, OBJECT_CODE, APP_CODE) VALUES (1, 79, 2), (2, 86, 2);
            INSERT INTO T_SFC_ACL (SID, OBJECT_ID, PERMISSION_CODE) VALUES (20, 1, 1), (10, 2, 1);
            INSERT INTO T_SFC_LOCATION (LOCATION_ID, DEPT_ID) VALUES (1, 1);
            INSERT INTO T_SFC_GROUP (GROUP_ID, LOCATION_ID) VALUES (1, 1);
            INSERT INTO T_SFC_MACHINE (MACHINE_ID, MACHINE_NUMBER, MACHINE_NAME, STATUS_CODE, STATUS_DATE, MACHINE_DATA_ID, GROUP_ID, COST_PER_HR) VALUES
                (1, 'M01', 'Lathe', 3, '{0}', 1, 1, 60), (2, 'M02', 'Mill', 2, '{0}', 2, 1, 60);
            INSERT INTO T_SFC_MACHINE_PC (MACHINE_ID, PC_NAME) VALUES (2, 'PC-2');
            INSERT INTO T_SFC_JOB (JOB_ID, JOB_NUMBER, JOB_NAME) VALUES (1, 'J1', 'Brackets');
            INSERT INTO T_SFC_PART_TYPE (PART_TYPE_ID, PART_TYPE_NAME) VALUES (1, 'Steel');
            INSERT INTO T_SFC_PART (PART_ID, PART_NUMBER, PART_NAME, PART_TYPE_ID) VALUES (1, 'P1', 'Bracket', 1);
            INSERT INTO T_SFC_OP (OP_ID, OP_NUMBER, OP_NAME) VALUES (1, 'OP10', 'Turn');
            INSERT INTO T_SFC_MACHINE_DATA (MACHINE_DATA_ID, MACHINE_ID, USER_ID, JOB_ID, PART_ID, OP_ID, SHIFT_ID, CHART_DATE,
                SETUP_TIME, TEARDOWN_TIME, CYCLE_TIME, IDLE_TIME, GOOD_COUNT, SCRAPPED_COUNT) VALUES
                (1, 1, 1, 1, 1, 1, 1, '2026-12-01 06:00:00', 1, 0.5, 120, 0.25, 5, 1),
                (2, 2, NULL, NULL, NULL, NULL, NULL, '2026-12-02 06:00:00', 2, 0, 60, 0, 0, 0);
            INSERT INTO T_SFC_DOWNTIME_CODE (DOWNTIME_CODE_ID, DOWNTIME_CODE_NUMBER, DOWNTIME_CODE_NAME, DOWNTIME_TYPE_CODE, PLANNED) VALUES
                (1, 'D1', 'Breakdown', 0, 0), (2, 'D2', 'Break', 1, 1), (3, 'D3', 'Meeting', 2, 1);
            INSERT INTO T_SFC_DT_PER_MACHINE_DATA (MACHINE_DATA_ID, DOWNTIME_CODE_ID, DOWNTIME_TYPE_CODE, START_TIME, STOP_TIME, DURATION) VALUES
                (1, 1, 0, NULL, NULL, 1.5), (1, 2, 1, NULL, NULL, 0.5), (2, 1, 0, '2026-12-02 07:00:00', '2026-12-02 09:00:00', 2);
            INSERT INTO T_SFC_SCRAP_CODE (SCRAP_CODE_ID, SCRAP_CODE_NUMBER, SCRAP_CODE_NAME) VALUES (1, 'S1', 'Dent');
            INSERT INTO T_SFC_COMMAND (COMMAND_ID, COMMAND_NUMBER, COMMAND_NAME, COMMAND_TYPE_CODE) VALUES
                (1, 'C1', 'Coffee', 0), (2, 'C2', 'Logon', 4), (3, 'C3', 'Inspect', 20);";

        public ServerFixture()
        {
            // HKLM\SOFTWARE\Predator\Paths in Mono's file registry names the installation folder
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
            using (RegistryKey paths = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(@"SOFTWARE\Predator\Paths"))
            {
                paths.SetValue("", Folder + "/");
            }
            StaticFolder = Path.Combine(Folder, @"MDC Web Service\Apps\MDC Executive");
            Directory.CreateDirectory(StaticFolder);
            // The seed runs once per fixture, so every test in the collection sees these same
            // rows.
            Execute(string.Format(Seed, DateTime.Now.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss")));
        }

        public static void Execute(string sql)
        {
            using (SqlConnection connection = new SqlConnection(Connection))
            {
                connection.Open();
                // The seed runs as one batch, so a failing statement throws out of the constructor
                // and the collection's tests fail.
                new SqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        public static Configuration WriteConfiguration(string file, int port, string authMode)
        {
            File.WriteAllText(file, string.Format(@"<configuration>
                <appSettings><add key=""WebApiPort"" value=""{0}"" /><add key=""WebApiAuthMode"" value=""{1}"" />
                <add key=""WebApiCorsOrigins"" value=""http://other.example, http://browser.example"" /></appSettings>
                <connectionStrings><clear /><add name=""mdc"" connectionString=""{2}"" providerName=""System.Data.SqlClient"" /></connectionStrings>
                </configuration>", port, authMode, Connection));
            // The written file is opened as its own Configuration, so StartServer reads it rather
            // than the test process's app.config.
            return ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = file }, ConfigurationUserLevel.None);
        }

        /// <summary>
        /// Starts the server in an authentication mode, on a free port, unless it runs in that mode already.
        /// </summary>
        public void Start(string authMode)
        {
            // In the same mode the running server and its client stay, so tests in one mode don't
            // restart it.
            if (authMode == _authMode) return;
            Stop();
            // Port 0 lets the system pick a free port, which is read back and released so the
            // server can bind it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // Each mode gets its own file: "windows", for example, writes Folder/windows.config.
            Startup.StartServer(WriteConfiguration(Path.Combine(Folder, authMode + ".config"), port, authMode));
            // _authMode is set only after StartServer returns, so a failed start leaves it null,
            // and Stop then does not call StopServer.
            _authMode = authMode;
            Client = new HttpClient { BaseAddress = new Uri("http://localhost:" + port + "/") };
        }

        /// <summary>
        /// POST /token with the password grant for a user name and an empty password.
        /// </summary>
        public HttpResponseMessage RequestToken(string userName)
        {
            // The credentials go as form fields to the path token relative to the base address.
            // .Result blocks until the response arrives, and the response comes back whatever its
            // status.
            return Client.PostAsync("token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "grant_type", "password" }, { "username", userName }, { "password", "" }
            })).Result;
        }

        public void Stop()
        {
            // StopServer runs only when a server was started, so calling Stop twice does nothing
            // the second time.
            if (_authMode != null) Startup.StopServer();
            _authMode = null;
        }

        public void Dispose()
        {
            Stop();
            // The recursive delete removes the temp registry, the written configs and the static
            // folder together.
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// Tests in the Server collection share one ServerFixture, created before the first of them and
    /// disposed after the last, and xUnit does not run them in parallel with each other.
    /// </summary>
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
