/*
 * Lets a user edit a web service's XML configuration file in a WPF window, test the database
 * settings and write them back encrypted. The constructor calls LoadConfig, which picks the file
 * path from the command line, the registry or a default. If the file is missing, LoadConfig
 * creates it from a ".blank" template, opens it, decrypts the connection strings and fills the
 * controls from the first entry. SaveConfig, the Configure click handler, builds a new connection
 * string for the chosen provider and checks it through MdcDatabase in IsValidConnection and
 * IsValidVersion. It then checks the port, replaces the connection strings, re-protects them,
 * backs up the file, saves and shuts the application down. _apiConfig and _origFile are set by
 * LoadConfig and read by SaveConfig, so loading must succeed before a save can work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using Microsoft.Win32;
using Oracle.ManagedDataAccess.Client;
using MdcWebApi.Data;
using System.Text.RegularExpressions;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace MdcWebApiConfig
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Fallback used by GetConfigFilePath when the registry gives no usable directory.
        /// </summary>
        public const string DEFAULTCONFIGFILE = "C:\\Predator Software\\MDC Web Service\\MdcWebApi.config";

        /// <summary>
        /// Opened by LoadConfig and edited and saved in place by SaveConfig; it stays null if
        /// LoadConfig stops before opening the file.
        /// </summary>
        private Configuration _apiConfig;
        /// <summary>
        /// Chosen in LoadConfig; also the base name for the ".blank" template and for the
        /// timestamped backups written by SaveConfig.
        /// </summary>
        private string _origFile;

        /// <summary>
        /// The constructor. Handles the config file stuff and the GUI InitializeComponents() function.
        /// </summary>
        public MainWindow()
        {
            // this function generat3es the GUI. Do not remove
            InitializeComponent();

            // my function that loads and parses the config file
            // into memory to be accessed by the GUI components.
            LoadConfig();
        }

        /// <summary>
        /// Writes process and environment details to the trace listeners; AutoFlush is switched on
        /// only after the first trace line, so every later line is flushed as it is written.
        /// </summary>
        public void ListEnv()
        {
            string envvar;
            string newLine = Environment.NewLine;
            Trace.TraceInformation("BUTTZ");
            Trace.AutoFlush = true;

            // These first few properties refer to the current process.
            Trace.TraceInformation("");
            Trace.TraceInformation("-- Environment members --");
            Trace.TraceInformation("CommandLine: {0}", Environment.CommandLine);
            String[] arguments = Environment.GetCommandLineArgs();
            Trace.TraceInformation("GetCommandLineArgs: {0}", String.Join(", ", arguments));
            Trace.TraceInformation("CurrentDirectory: {0}", Environment.CurrentDirectory);
            Trace.TraceInformation("ExitCode: {0}", Environment.ExitCode);
            Trace.TraceInformation("HasShutdownStarted: {0}", Environment.HasShutdownStarted);
            Trace.TraceInformation("MachineName: {0}", Environment.MachineName);
            // The single {0} argument is reused three times, so the output shows the newline
            // sequence splitting the text into separate lines.
            Trace.TraceInformation("NewLine: {0}  first line{0}  second line{0}  third line", Environment.NewLine);
            Trace.TraceInformation("OSVersion: {0}", Environment.OSVersion.ToString());
            Trace.TraceInformation("StackTrace: '{0}'", Environment.StackTrace);
            Trace.TraceInformation("SystemDirectory: {0}", Environment.SystemDirectory);
            Trace.TraceInformation("TickCount: {0}", Environment.TickCount);
            Trace.TraceInformation("UserDomainName: {0}", Environment.UserDomainName);
            Trace.TraceInformation("UserInteractive: {0}", Environment.UserInteractive);
            Trace.TraceInformation("UserName: {0}", Environment.UserName);
            Trace.TraceInformation("Version: {0}", Environment.Version.ToString());
            Trace.TraceInformation("WorkingSet: {0}", Environment.WorkingSet);

            // This illustrates two ways of doing the same thing.
            string str = "My system drive is %SystemDrive% and my system root is %SystemRoot%";
            envvar = Environment.ExpandEnvironmentVariables(str);
            Trace.TraceInformation("ExpandEnvironmentVariables: {0}  {1}", newLine, envvar);

            // ExpandEnvironmentVariables leaves a %name% it cannot resolve unchanged, so this
            // prints the placeholder as-is if MyAppDir is not defined.
            str = "My app dir = %MyAppDir%";
            envvar = Environment.ExpandEnvironmentVariables(str);
            Trace.TraceInformation("ExpandEnvironmentVariables: {0}  {1}", newLine, envvar);

            Trace.TraceInformation("GetEnvironmentVariable: {0}  My temporary directory is {1}.",
                              newLine, Environment.GetEnvironmentVariable("TEMP"));
            Trace.TraceInformation("GetEnvironmentVariables: ");
            System.Collections.IDictionary iDictionary = Environment.GetEnvironmentVariables();
            foreach (System.Collections.DictionaryEntry de in iDictionary)
            {
                Trace.TraceInformation("  {0} = {1}", de.Key, de.Value);
            }
            Trace.TraceInformation("GetFolderPath: {0}",
                              Environment.GetFolderPath(Environment.SpecialFolder.System));

            Trace.TraceInformation("ApplicationData: {0}",
                              Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));

            // Get all values of the SpecialFolder enumeration.
            foreach (Environment.SpecialFolder folder in Enum.GetValues(typeof(Environment.SpecialFolder)))
            {
                string name = Enum.GetName(typeof(Environment.SpecialFolder), folder);
                Trace.TraceInformation("Special Folder {0} : {1}",
                                  name, Environment.GetFolderPath(folder));
            }

            String[] drives = Environment.GetLogicalDrives();
            // Unlike the rest of the method, the drive list goes to the console rather than to
            // Trace.
            Console.WriteLine("GetLogicalDrives: {0}", String.Join(", ", drives));
        }

        /// <summary>
        /// The registry value is used as a directory prefix and the fixed relative path is appended
        /// without a separator, so the value has to end with a backslash to form a valid path.
        /// </summary>
        private string GetConfigFilePath()
        {
            String apiBaseDir = "";

            // The 32-bit registry view makes a 64-bit process read the same key that a 32-bit
            // installer wrote.
            RegistryKey regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                                                         RegistryView.Registry32);
            RegistryKey subKey;
            Object keyValue;

            subKey = regKey.OpenSubKey(@"SOFTWARE\Predator\Paths\", false);
            if (subKey != null)
            {
                // A null name reads the key's default (unnamed) value.
                keyValue = subKey.GetValue(null);
                if (keyValue != null)
                    apiBaseDir = keyValue.ToString();
                subKey.Dispose();
            }
            regKey.Dispose();

            String pathToConfig = "";
            // A missing key, a missing value, or a value that is only whitespace all lead to the
            // hard-coded default path.
            if (apiBaseDir.Trim().Length == 0)
                pathToConfig = DEFAULTCONFIGFILE;
            else
                pathToConfig = apiBaseDir + @"MDC Web Service\MdcWebApi.config";

            return pathToConfig;
        }

        /// <summary>
        /// This function handles the loading of the config file.
        /// </summary>
        private void LoadConfig()
        {
            // Control returns early after each Shutdown call, because Shutdown does not stop this
            // method. Without those returns, the code below would run against a missing or
            // unreadable file.
            DbConnectionStringBuilder mainCsb = null;

            string[] arguments = Environment.GetCommandLineArgs();

            // arguments[0] is the executable, so "/f path" uses the given path and a bare "/f"
            // uses MdcWebApi.config in the current directory. The comparison is case-sensitive, so
            // "/F" falls through to the registry lookup.
            if (arguments.Length > 2 && String.Equals(arguments[1], "/f"))
                _origFile = arguments[2];
            else if (arguments.Length == 2 && String.Equals(arguments[1], "/f"))
                _origFile = Environment.CurrentDirectory + @"\MdcWebApi.config";
            else
                _origFile = GetConfigFilePath();

            if (!File.Exists(_origFile))
            {
                // The template sits beside the target, e.g. MdcWebApi.config.blank for
                // MdcWebApi.config, and is copied only when the real file does not exist.
                String copyFile = _origFile + ".blank";
                if (!File.Exists(copyFile))               // make sure the copy file exists
                {
                    MessageBox.Show(String.Format("Configuration file not found : {0}", copyFile));
                    Application.Current.Shutdown();       // die if it doesnt
                    return;
                }
                else
                {
                    try {
                        File.Copy(copyFile, _origFile);
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("Could not save new configuration file. Check your permissions or run as Administrator");
                        Application.Current.Shutdown();
                        return;
                    } // try-catch
                } // if
            } // if

            ExeConfigurationFileMap configMap;

            try
            {
                configMap = new ExeConfigurationFileMap();
                // ExeConfigFilename points the configuration system at an arbitrary file instead
                // of the one tied to the running executable.
                configMap.ExeConfigFilename = _origFile; // sets the config file path since we can't rely 
                                                         // on the exe dir (inconsistency in building)

                _apiConfig = ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);
            }
            catch (ConfigurationErrorsException)
            {
                MessageBox.Show("Invalid configuration file specified.");
                Application.Current.Shutdown();
                return;
            }

            // Decrypting in memory lets the connection string values be read into the controls;
            // SaveConfig protects the section again before writing.
            ConfigurationSection connStringsSection = _apiConfig.GetSection("connectionStrings");

            // test to see if encrypted
            if (connStringsSection.SectionInformation.IsProtected)
            {
                // decrypt this crap
                connStringsSection.SectionInformation.UnprotectSection();
            }

            // Get the first of the connection strings (hopefully a valid one)
            ConnectionStringSettings connStringSettings = _apiConfig.ConnectionStrings.ConnectionStrings[0];
            // Only the first connection string is read; its provider name decides which set of
            // controls is shown and filled.
            string connProvider = connStringSettings.ProviderName;

            // Any provider other than the Oracle one, including an empty name, is handled as SQL
            // Server.
            switch (connProvider)
            {
                case "Oracle.ManagedDataAccess.Client":
                    this.HideSQL();
                    DbType.SelectedValue = "Oracle";
                    mainCsb = new OracleConnectionStringBuilder(connStringSettings.ConnectionString);
                    // The Oracle form has a single host field, filled from the builder's "Data
                    // Source" key.
                    oracleHost.Text = mainCsb["Data Source"].ToString();
                    break;
                case "System.Data.SqlClient":
                default:
                    this.HideOracle();
                    DbType.SelectedValue = "Microsoft SQL Server";
                    mainCsb = new SqlConnectionStringBuilder(connStringSettings.ConnectionString);
                    server.Text = mainCsb["Data Source"].ToString();
                    database.Text = mainCsb["Initial Catalog"].ToString();
                    break;
            }
            
            // Both providers' builders are read through the same keys, so user name and password
            // are filled the same way for either database.
            userName.Text = mainCsb["User ID"].ToString();
            password.Password = mainCsb["Password"].ToString();


            KeyValueConfigurationCollection kvSettings = _apiConfig.AppSettings.Settings;

            // Set the values of the form controls
            port.Text = (kvSettings["WebApiPort"]) != null ? kvSettings["WebApiPort"].Value : "";
            // A missing WebApiHttps key or any value other than exactly lowercase "true" leaves
            // the box unchecked; WebApiAuthMode likewise must be exactly "windows".
            useHttps.IsChecked = ((kvSettings["WebApiHttps"]) != null && kvSettings["WebApiHttps"].Value == "true") ? true : false ;
            useWindowsAuth.IsChecked = ((kvSettings["WebApiAuthMode"]) != null && kvSettings["WebApiAuthMode"].Value == "windows") ? true : false;

        } // load()


        /// <summary>
        /// This function handles the clicking of the Configure button
        ///     saving the configuration and closing the window.
        /// </summary>
        private void SaveConfig(object sender, RoutedEventArgs e)
        {
            // App settings are written into _apiConfig first, then the connection is built and
            // tested. A failed test or a bad port returns before anything reaches disk and leaves
            // the window open for correction.
            DbConnectionStringBuilder valueCon;
            string mode, provider, valueStr;
            ConnectionStringSettings valueConSet;

            // Save port number.
            _apiConfig.AppSettings.Settings.Remove("WebApiPort");
            // Remove followed by Add replaces the value whether or not the key was present before.
            _apiConfig.AppSettings.Settings.Add("WebApiPort", port.Text);

            // Save https flag.
            _apiConfig.AppSettings.Settings.Remove("WebApiHttps");
            _apiConfig.AppSettings.Settings.Add("WebApiHttps", useHttps.IsChecked == true ? "true" : "false");

            // Save authentication mode.
            _apiConfig.AppSettings.Settings.Remove("WebApiAuthMode");
            _apiConfig.AppSettings.Settings.Add("WebApiAuthMode", useWindowsAuth.IsChecked == true ? "windows" : "none");

            // Determine which database provider has been selected.
            mode = ((ComboBoxItem)DbType.SelectedItem).Content.ToString();

            // Any selection other than "Oracle" goes to the SQL Server branch.
            switch (mode)
            {
                case "Oracle":
                    valueCon = new OracleConnectionStringBuilder();
                    provider = "Oracle.ManagedDataAccess.Client";

                    valueCon.Add("Data Source", oracleHost.Text);
                    valueCon.Add("User ID", userName.Text);
                    valueCon.Add("Password", password.Password);
                    valueStr = valueCon.ConnectionString;

                    // The builder may wrap a value in double quotes; this strips every double
                    // quote from the whole string before it is stored.
                    valueStr = Regex.Replace(valueStr, "\"", "");
                    // Both branches store the entry under the same name, "mdcDataSource".
                    valueConSet = new ConnectionStringSettings("mdcDataSource", valueStr, provider);

                    bool isValidConn = false;
                    Exception connException = null;

                    // Try (and test) using the connection string
                    try
                    {
                        // IsValidConnection either returns true or throws, so a failure always
                        // arrives as the exception kept for the message below.
                        if (this.IsValidConnection(valueConSet))
                            isValidConn = true;
                    }
                    catch (Exception ex) {
                        connException = ex;
                    }

                    if (!isValidConn) {
                        MessageBox.Show("Database could not be reached: " + connException.Message);
                        return;
                    }

                    // Runs only after the connection test succeeded, and opens a second connection
                    // to check the schema version.
                    if (!this.IsValidVersion(valueConSet)) {
                        MessageBox.Show("Database version mismatch or is not a valid MDC database.");
                        return;    
                    }

                    break;

                default:
                    valueCon = new SqlConnectionStringBuilder();
                    provider = "System.Data.SqlClient";

                    valueCon.Add("Data Source", server.Text);
                    valueCon.Add("Initial Catalog", database.Text);
                    valueCon.Add("User ID", userName.Text);
                    valueCon.Add("Password", password.Password);

                    valueConSet = new ConnectionStringSettings("mdcDataSource", valueCon.ConnectionString, provider);

                    // Variables declared in the Oracle section share the switch block's scope, so
                    // they are reset here rather than declared again.
                    isValidConn = false;
                    connException = null;

                    // Try (and test) using the connection string
                    try
                    {
                        if (this.IsValidConnection(valueConSet))
                            isValidConn = true;
                    }
                    catch (Exception ex)
                    {
                        connException = ex;
                    }

                    if (!isValidConn)
                    {
                        MessageBox.Show("Database could not be reached: " + connException.Message);
                        return;
                    }  

                    if (!this.IsValidVersion(valueConSet))
                    {
                        MessageBox.Show("Database version mismatch or is not a valid MDC database.");
                        return;
                    }

                    break;

            } // Switch

            // If not a valid port number, we do not save the control variables.
            try
            {
                // int.Parse throws on empty, non-numeric or overflowing text, which takes the
                // catch path with the same message. For example, "80" and "70000" are rejected,
                // while "8080" is saved.
                int portNum = int.Parse(port.Text);
                if (portNum > 1024 && portNum < 65536)
                {
                    // Reached only after the database checks pass.
                    _apiConfig.AppSettings.Settings.Remove("WebApiPort");
                    _apiConfig.AppSettings.Settings.Add("WebApiPort", port.Text);
                }
                else
                {
                    MessageBox.Show("Port number must be between 1025 and 65535.");
                    return;
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Port number must be between 1025 and 65535.");
                return;    
            }

            ConnectionStringsSection connStringsSection = _apiConfig.ConnectionStrings;

            // Clear the string section and save the new value.
            connStringsSection.ConnectionStrings.Clear();
            // Clearing first leaves exactly one connection string, the one just tested.
            connStringsSection.ConnectionStrings.Add(valueConSet);
            // Protect the database configuration string
            if (!connStringsSection.SectionInformation.IsProtected)
            {
                // Encrypts the section with the RSA protected-configuration provider, so the saved
                // file holds cipher data instead of the password.
                connStringsSection.SectionInformation.ProtectSection("RsaProtectedConfigurationProvider");
            }

            // save the configuration file for the api
            try
            {
                // Make a backup of the current config file
                if (File.Exists(_origFile))
                    File.Copy(_origFile, String.Format("{0}.{1}.bak", _origFile, DateTime.Now.ToString("yyyyMMddHHmmssff")));

                // Runs after the existing file has been copied to a backup named with a
                // yyyyMMddHHmmssff timestamp. Minimal mode writes only changed settings; false
                // means unchanged properties are not forced out.
                _apiConfig.Save(ConfigurationSaveMode.Minimal, false);
            }
            catch (Exception)
            {
                MessageBox.Show("Could not save new configuration file. Check your permissions or run as Administrator");
                Application.Current.Shutdown();
            }

            // A successful save ends the application.
            Application.Current.Shutdown();
        } // saveConfig()

        /// <summary>
        /// This function handles the clicking of the cancel button, not saving.
        /// </summary>
        private void CancelConfig(object sender, RoutedEventArgs e)
        {
            // Edits live only in _apiConfig in memory, so shutting down here leaves the file
            // unchanged.
            Application.Current.Shutdown();
        } // cancelConfig()


        /// <summary>
        /// Test the connection string.
        /// </summary>
        /// <param name="settings"></param>
        /// <returns>True if a valid database connection</returns>
        private bool IsValidConnection(ConnectionStringSettings settings)
        {
            // MdcDatabase is initialized with the candidate settings, and a connection it creates
            // is opened. The method returns true only if Open succeeds; any exception from Open
            // reaches the caller, and the using block disposes the connection either way.
            bool retVal = false;
            DbConnection conn = null;

            MdcDatabase.Initialize(settings);
            conn = MdcDatabase.CreateConnection();

            using (conn)
            {
                conn.Open();
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Test if the database schema version is the right one.
        /// </summary>
        /// <param name="settings"></param>
        /// <returns>True if the database version is right</returns>
        private bool IsValidVersion(ConnectionStringSettings settings)
        {
            // Follows the same pattern as IsValidConnection, but the result comes from
            // MdcDatabase.IsValidConnectedVersion on the open connection.
            bool retVal = false;
            DbConnection conn = null;

            MdcDatabase.Initialize(settings);
            conn = MdcDatabase.CreateConnection();

            using (conn)
            {
                conn.Open();
                retVal = MdcDatabase.IsValidConnectedVersion(conn);
            }

            return retVal;
        }
        
        /// <summary>
        ///  UI stuff to move when the user selects the database mode
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, RoutedEventArgs e)
        {
            // Assumes every item in the combo box is a ComboBoxItem whose Content text is the
            // provider label.
            string selectedItem = ((ComboBoxItem)DbType.SelectedItem).Content.ToString();

            // Make the appropriate database connection controls visible.
            if (selectedItem.Equals("Oracle"))
            {
                this.HideSQL();
                this.ShowOracle();
            }
            else
            {
                this.HideOracle();
                this.ShowSQL();
            }
        }

        private void HideOracle()
        {
            // Hidden keeps the control's layout space, unlike Collapsed, so the other fields do
            // not shift when the provider changes.
            oracleHost.Visibility = Visibility.Hidden;
            oracleHostLabel.Visibility = Visibility.Hidden;
        }

        private void HideSQL()
        {
            server.Visibility = Visibility.Hidden;
            serverLabel.Visibility = Visibility.Hidden;
            database.Visibility = Visibility.Hidden;
            databaseLabel.Visibility = Visibility.Hidden;
        }

        private void ShowOracle()
        {
            oracleHost.Visibility = Visibility.Visible;
            oracleHostLabel.Visibility = Visibility.Visible;
        }

        private void ShowSQL()
        {
            server.Visibility = Visibility.Visible;
            serverLabel.Visibility = Visibility.Visible;
            database.Visibility = Visibility.Visible;
            databaseLabel.Visibility = Visibility.Visible;
        }

    } // class MainWindow
} // namespace MdcWebApiConfig
