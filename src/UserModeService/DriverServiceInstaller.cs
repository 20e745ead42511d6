/*
 * Describes how the service is installed: RunInstaller(true) lets the installation tools discover
 * this class, whose constructor creates a DriverService only to read name, display name, start
 * type and description from its ServiceAttribute, then adds a service installer with those values
 * and a process installer running the service as LocalSystem.
 */
using System.ServiceProcess;
using System.Configuration.Install;

namespace UserModeService
{
	[System.ComponentModel.RunInstaller(true)]
	public class DriverServiceInstaller : Installer
	{
		public DriverServiceInstaller()
		{
			Logging.Log.Entry();

			ServiceInstaller serviceInstaller       = new ServiceInstaller();
			ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
			DriverService ds = new DriverService();

			// Set the privileges
			processInstaller.Account = ServiceAccount.LocalSystem;

			/* Do config */
			serviceInstaller.ServiceName  = ds.ServiceAttribute.Name;
			serviceInstaller.DisplayName  = ds.ServiceAttribute.DisplayName;
			serviceInstaller.StartType    = (ServiceStartMode)ds.ServiceAttribute.ServiceStartType;
			serviceInstaller.Description  = ds.ServiceAttribute.Description;

			Logging.Log.Info("ServiceName = {0}",   serviceInstaller.ServiceName);
			Logging.Log.Info("DisplayName = {0}",   serviceInstaller.DisplayName);

			this.Installers.Add(serviceInstaller);
			this.Installers.Add(processInstaller);

			Logging.Log.Exit();
		}
	}
}
