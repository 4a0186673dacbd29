/*
 * Lets installer tools register the service through RunInstaller, running it as LocalSystem with
 * automatic start. The name and description come from Service1 constants.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace TorriTra
{
	[RunInstaller(true)]
	public class ServiceInstaller1 : Installer
	{
		public ServiceInstaller1()//ctor
		{
			ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
			ServiceInstaller serviceInstaller = new ServiceInstaller();

			//set the privileges
			processInstaller.Account = ServiceAccount.LocalSystem;
			// No credentials are set because LocalSystem needs none.
			processInstaller.Username = null;
			processInstaller.Password = null;

			serviceInstaller.DisplayName = Service1.SERVICE_NAME;
			serviceInstaller.Description = Service1.SERVICE_DESC;
			serviceInstaller.StartType = ServiceStartMode.Automatic;
			serviceInstaller.ServiceName = Service1.SERVICE_NAME;

			this.Installers.Add(processInstaller);
			this.Installers.Add(serviceInstaller);
		}
	}
}
