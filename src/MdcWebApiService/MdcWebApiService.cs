/*
 * Runs as a Windows service that finds its configuration file through a registry lookup. On start
 * it opens that file and passes the loaded configuration to MdcWebApi.Startup.StartServer, and on
 * stop it calls StopServer.
 */
using System;
using System.Configuration;
using System.Configuration.Install;
using System.Threading;
using System.ServiceProcess;

namespace MdcWebApiService
{
    public class MdcWebApiService : ServiceBase
    {
        private System.ComponentModel.IContainer components = null;

        public MdcWebApiService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The registry value is joined to the folder name with no separator, so it must end with a
        /// backslash: D:\Apps\ gives D:\Apps\MDC Web Service\MdcWebApi.config.
        /// </summary>
        private string GetConfigFilePath()
        {
            string apiBaseDir = "";
            Microsoft.Win32.RegistryKey swRegKey;
            // Registry32 reads the 32-bit registry view, even in a 64-bit process.
            Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
            swRegKey = baseKey.OpenSubKey(@"SOFTWARE\Predator\Paths\", false);

            if (swRegKey != null)
            {
                // A null name reads the key's default, unnamed value.
                object keyValue = swRegKey.GetValue(null);
                if (keyValue != null)
                {
                    apiBaseDir = keyValue.ToString();
                }
                swRegKey.Dispose();
            }
            baseKey.Dispose();

            string _FilePath = "";

            // A blank or whitespace-only value also falls back to the fixed path.
            if (apiBaseDir.Trim().Length == 0)
            {
                _FilePath = @"C:\Predator Software\MDC Web Service\MdcWebApi.config";
            }
            else
            {
                _FilePath = apiBaseDir + @"MDC Web Service\MdcWebApi.config";
            }
                        
            return _FilePath;
        }

        protected override void OnStart(string[] args)
        {
            // set the thread name for easy logging
            Thread.CurrentThread.Name = "MdcWebApiNameThread";
            ExeConfigurationFileMap configFile = new ExeConfigurationFileMap();
            configFile.ExeConfigFilename = GetConfigFilePath();
            // ConfigurationUserLevel.None opens only the mapped file, with no per-user
            // configuration merged in.
            System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
            MdcWebApi.Startup.StartServer(config);
            base.OnStart(args);
        }

        protected override void OnStop()
        {
            MdcWebApi.Startup.StopServer();
            base.OnStop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Northwind MDC Web Service";
        }
    }
}
