/*
 * Registers the service with Windows at install time; RunInstaller(true) is what lets installer
 * tools find this class. The service name, display name and description come from the appSettings
 * of this assembly's own .config file. The service is set to start automatically and to run as
 * LocalSystem with no user name or password.
 */
using System.Configuration.Install;
using System.ServiceProcess;
using System.Reflection;

namespace ValroVia
{
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            Installers.Clear();

            serviceProcessInstaller1 = new ServiceProcessInstaller();
            serviceInstaller1 = new ServiceInstaller();

            serviceInstaller1.ServiceName = GetServiceNameAppConfig("ServiceName");
            serviceInstaller1.DisplayName = GetServiceNameAppConfig("ServiceDisplayName");
            serviceInstaller1.Description = GetServiceNameAppConfig("ServiceDesc");
            serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            Installers.Add(serviceInstaller1);

            serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            serviceProcessInstaller1.Username = null;
            serviceProcessInstaller1.Password = null;
            Installers.Add(serviceProcessInstaller1);
        }

        #endregion

        /// <summary>
        /// OpenExeConfiguration with the assembly's path loads that assembly's own .config file,
        /// not the config of whichever process runs the installer. A key missing from appSettings
        /// makes settings[key] null, so reading .Value throws and the install fails.
        /// </summary>
        public string GetServiceNameAppConfig(string key)
        {            
            var configFile = System.Configuration.ConfigurationManager.OpenExeConfiguration(Assembly.GetAssembly(typeof(ProjectInstaller)).Location);
            var settings = configFile.AppSettings.Settings;
            return settings[key].Value;
        }
    }
}
