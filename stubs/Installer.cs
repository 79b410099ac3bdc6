// Stand-in for the cascade of System.Configuration.Install.Installer, compiled into each service only
// off Windows: Mono's Installer.Install, Uninstall and Rollback do nothing, so the child installers in
// Installers (the ServiceInstaller stand-in among them) would never run. It derives from Mono's own
// Installer, so InstallUtil still finds and runs the project's installers.
extern alias InstallBase;

using System.Collections;

namespace System.Configuration.Install
{
    public class Installer : InstallBase::System.Configuration.Install.Installer
    {
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            foreach (InstallBase::System.Configuration.Install.Installer child in this.Installers)
            {
                child.Install(stateSaver);
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            for (int i = this.Installers.Count - 1; i >= 0; i--)
            {
                this.Installers[i].Uninstall(savedState);
            }
        }

        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
            for (int i = this.Installers.Count - 1; i >= 0; i--)
            {
                this.Installers[i].Rollback(savedState);
            }
        }
    }
}
