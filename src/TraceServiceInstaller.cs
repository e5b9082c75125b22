using System;
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;
using System.Diagnostics;
using System.Collections;
using System.IO;

namespace Calbevex.EDL.TraceService
{
	/// <summary>
	/// RunInstaller(true) lets installation tools find this installer by reflection.
	/// </summary>
	[RunInstaller(true)]
	public class TraceServiceInstaller : Installer
	{
        static readonly string _traceSeparator = new string('*',80);
        /// <summary>
        /// Both log paths resolve beside the folder of the file named by SCS_CONFIG_FILE: "install"
        /// for installer messages and "logs" for service messages.
        /// </summary>
        static readonly string _installLogFilePath = Path.GetDirectoryName(
            Environment.GetEnvironmentVariable("SCS_CONFIG_FILE")
            )+"\\..\\install\\InstallLog.txt";
        static readonly string _svcLogFilePath = Path.GetDirectoryName(
            Environment.GetEnvironmentVariable("SCS_CONFIG_FILE")
            ) + "\\..\\logs\\TraceServiceLog.txt";
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>		
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)	components.Dispose();
			}
			base.Dispose( disposing );
		}

		/// <summary> 
		/// Required method for designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new Container();
		}
		public TraceServiceInstaller()
		{
			// Errors are logged, not rethrown. The installer then holds only the child installers
			// added before the failure.
			try
			{
				ServiceProcessInstaller serviceProcessInstaller =
					new ServiceProcessInstaller();
				ServiceInstaller serviceInstaller =
					new ServiceInstaller();

				//# of ServiceInstallers should be the same as the # of services 
				//implemented in the project

				serviceProcessInstaller.Account = 
					ServiceAccount.LocalSystem;
				//If you pick User (or Service) then you have to specify
				//User name and Password login info
				serviceProcessInstaller.Username = null;
				serviceProcessInstaller.Password = null;

				//Specify the Service general info
				serviceInstaller.DisplayName = TraceService.DisplayName;
				// Must equal the ServiceName set in TraceService, or the installed entry will not
				// match the running service.
				serviceInstaller.ServiceName = TraceService.SvcName;
				serviceInstaller.Description = TraceService.Description;
				// The service starts automatically with the system, under LocalSystem, so no
				// credentials are set.
				serviceInstaller.StartType = ServiceStartMode.Automatic;

				Installers.Add(serviceProcessInstaller);
				Installers.Add(serviceInstaller);
			}
			catch(Exception ex)
			{
				InstallLog("TraceService Constructor: " + ex.Message);
			}
		}

		public override void Install(IDictionary stateSaver)
		{
			try
			{
				base.Install(stateSaver);
			}
			catch(Exception ex)
			{
				InstallLog("TraceService Install: " + ex.Message);
				// Install and Uninstall rethrow so the installation fails; Commit and Rollback
				// only log.
				throw;
			}
		}

		public override void Uninstall(IDictionary savedState)
		{
			try
			{
				base.Uninstall( savedState );
			}
			catch(Exception ex)
			{
				InstallLog("TraceService Uninstall: " + ex.Message);
				throw;
			}
		}

		public override void Commit(IDictionary savedState)
		{
			try
			{
				base.Commit( savedState );
			}
			catch(Exception ex)
			{
				InstallLog("TraceService Commit: " + ex.Message);
			}
		}

		public override void Rollback(IDictionary savedState)
		{
			try
			{
				base.Rollback( savedState );
			}
			catch(Exception ex)
			{
				InstallLog("TraceService Rollback: " + ex.Message);
			}
		}

        public static void InstallLog(string text)
        {
            Log(_installLogFilePath, text);
        }

        public static void SvcLog(string text)
        {
            Log(_svcLogFilePath, text);
        }

        /// <summary>
        /// Appends a separator, the timestamp, a separator and the text, each on its own line.
        /// WriteLine adds one more blank line. Every exception, including an unwritable path, is
        /// swallowed.
        /// </summary>
        private static void Log(string filePath, string text)
        {
            try
            {
                string msg = string.Empty;
                msg += "{0}" + Environment.NewLine;
                msg += "{1}" + Environment.NewLine;
                msg += "{2}" + Environment.NewLine;
                msg += "{3}" + Environment.NewLine;
                
                using (TextWriter tw = new StreamWriter(filePath, true))
                {
                    tw.WriteLine(string.Format(
                        msg, _traceSeparator, DateTime.Now, _traceSeparator, text
                        ));
                }
            }
            catch
            {
                // eat all exceptions so that upstream clients don't get confused
            }
        }
	}
}
