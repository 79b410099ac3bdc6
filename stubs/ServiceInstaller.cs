// Stand-in for System.ServiceProcess.ServiceInstaller and ServiceProcessInstaller, compiled into each
// program only off Windows, where Mono's own throw NotImplementedException. Install registers the
// service for the ServiceController stand-in: "<ServiceName>.service" in the temp folder holds the
// path of the exe this file is compiled into. Accounts mean nothing here.
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Reflection;

namespace System.ServiceProcess
{
    public class ServiceInstaller : Installer
    {
        public string Description { get; set; }

        public string DisplayName { get; set; }

        public string ServiceName { get; set; }

        public ServiceStartMode StartType { get; set; }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            File.WriteAllText(ServiceController.RegistrationPath(this.ServiceName), Assembly.GetExecutingAssembly().Location);
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            File.Delete(ServiceController.RegistrationPath(this.ServiceName));
        }

        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
            File.Delete(ServiceController.RegistrationPath(this.ServiceName));
        }
    }

    public class ServiceProcessInstaller : Installer
    {
        public ServiceAccount Account { get; set; }

        public string Password { get; set; }

        public string Username { get; set; }
    }
}
