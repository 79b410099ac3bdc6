/*
 * Registers the OverSslClient service with the installer tooling and starts or stops it around the
 * installation steps through a service controller. The service is stopped before an uninstall,
 * started after a commit, and stopped and then restarted around a rollback. Each Start or Stop
 * failure is ignored, so it never interrupts the install step it surrounds.
 */
using System.Collections;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Fenrotec.OverSsl{
    [System.ComponentModel.RunInstaller(true)]
    public partial class Installer : System.Configuration.Install.Installer
    {
        public Installer()
        {
            InitializeComponent();
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
        }

        public override void Uninstall(IDictionary savedState)
        {
            try
            {
                // Stopping the service before the base uninstall runs means a service that is
                // already stopped or missing only throws here, and that exception is ignored.
                this.serviceController.Stop();
            }
            catch
            {
                // 無視
            }

            base.Uninstall(savedState);
        }

        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);

            try
            {
                // Start runs after base.Commit, so the service is only started once the install
                // has been committed.
                this.serviceController.Start();
            }
            catch
            {
                // 無視
            }
        }

        public override void Rollback(IDictionary savedState)
        {
            try
            {
                this.serviceController.Stop();
            }
            catch
            {
                // 無視
            }

            base.Rollback(savedState);

            try
            {
                // If the rollback removed the service, Start throws and the exception is ignored.
                this.serviceController.Start();
            }
            catch
            {
                // 無視
            }
        }
    }
}
