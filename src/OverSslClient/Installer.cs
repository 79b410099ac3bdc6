/*
 * Registers the service under the name OverSslClient, running as LocalSystem with automatic start,
 * through the ServiceInstaller and ServiceProcessInstaller added to Installers. A separate
 * ServiceController bound to the same name starts the service once installation commits and stops
 * it before uninstall or rollback. Every controller call sits in an empty catch, so a service that
 * is missing, already running or already stopped never fails an install step.
 */
using System.Collections;
using System.Configuration.Install;
using System.Configuration;
using System.Security.Principal;

namespace Fenrotec.OverSslClient
{
    /// <summary>
    /// RunInstaller(true) lets installer tools such as InstallUtil find and run this class.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class Installer : System.Configuration.Install.Installer
    {
        /// <summary>
        /// 必要なデザイナー変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.ServiceProcess.ServiceInstaller serviceInstaller;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller;
        private System.ServiceProcess.ServiceController serviceController;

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
            this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();
            this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceController = new System.ServiceProcess.ServiceController();
            // 
            // serviceInstaller
            // 
            this.serviceInstaller.Description = "ポートフォワードにSSLサポートを追加したサービス";
            this.serviceInstaller.DisplayName = "Over Ssl Client";
            this.serviceInstaller.ServiceName = "OverSslClient";
            this.serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // serviceProcessInstaller
            // 
            this.serviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;
            // 
            // serviceController
            // 
            this.serviceController.ServiceName = "OverSslClient";
            // 
            // Installer
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceInstaller,
            this.serviceProcessInstaller});

        }

        /// <summary>
        /// インストールする。
        /// </summary>
        public Installer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// インストール時のイベント
        /// </summary>
        /// <param name="stateSaver">インストール情報</param>
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
        }

        /// <summary>
        /// アンインストール時のイベント
        /// </summary>
        /// <param name="savedState">状態情報</param>
        public override void Uninstall(IDictionary savedState)
        {
            // Stopping first means the service is not running when base.Uninstall removes it.
            try { this.serviceController.Stop(); }
            catch { }
            base.Uninstall(savedState);
        }

        /// <summary>
        /// インストール後の動作のイベント
        /// </summary>
        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
            // The start is attempted only after base.Commit, so the service is already registered.
            try { this.serviceController.Start(); }
            catch { }
        }

        /// <summary>
        /// Stops the service, rolls back, then tries to start it again; either controller call may
        /// fail silently.
        /// </summary>
        public override void Rollback(System.Collections.IDictionary savedState)
        {
            try { this.serviceController.Stop(); }
            catch { }
            base.Rollback(savedState);
            try { this.serviceController.Start(); }
            catch { }
        }
    }
}
