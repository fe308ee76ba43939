/*
 * Describes how to install the EventWatch Windows service: a process installer sets its run
 * account, a service installer sets its name, description and automatic start, and both join
 * Installers.
 */
using System;
using System.ServiceProcess;
using System.Configuration.Install;

namespace EWatch
{
    /// <summary>
    /// RunInstaller(true) lets install tools such as InstallUtil find and run this class.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class EWInstaller : Installer
    {
        public const String SERVICE_NAME = "EventWatch";

        public EWInstaller()
        {
            
            ServiceProcessInstaller process = new ServiceProcessInstaller();
            process.Username = Environment.UserName;
            process.Account = ServiceAccount.LocalService;

            ServiceInstaller serviceAdmin = new ServiceInstaller();
            serviceAdmin.ServiceName = SERVICE_NAME;
            serviceAdmin.DisplayName = SERVICE_NAME;
            serviceAdmin.Description = "Event log watching service.";
            serviceAdmin.StartType = ServiceStartMode.Automatic;

            Installers.Add(process);
            Installers.Add(serviceAdmin);
        }
    }
}
