namespace Fenrotec.OverSsl
{
    partial class OverSslClient
    {
        private System.ComponentModel.IContainer components = null;
        private System.IO.FileSystemWatcher configFileWatcher;
        private System.Diagnostics.EventLog eventLog;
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
            this.configFileWatcher = new System.IO.FileSystemWatcher();
            this.eventLog = new System.Diagnostics.EventLog();
            this.serviceController = new System.ServiceProcess.ServiceController();
            ((System.ComponentModel.ISupportInitialize)(this.configFileWatcher)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog)).BeginInit();
            // 
            // configFileWatcher
            // 
            this.configFileWatcher.EnableRaisingEvents = true;
            this.configFileWatcher.Filter = "portlist.config";
            this.configFileWatcher.NotifyFilter = System.IO.NotifyFilters.LastWrite;
            this.configFileWatcher.Changed += new System.IO.FileSystemEventHandler(this.configFileWatcher_Changed);
            // 
            // eventLog
            // 
            this.eventLog.Log = "Application";
            this.eventLog.Source = "OverSslClient";
            // 
            // serviceController
            // 
            this.serviceController.ServiceName = "OverSslClient";
            // 
            // OverSslClient
            // 
            this.ServiceName = "OverSslClient";
            ((System.ComponentModel.ISupportInitialize)(this.configFileWatcher)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog)).EndInit();
        }
    }
}
