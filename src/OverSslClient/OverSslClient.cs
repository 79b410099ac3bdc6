/*
 * Runs as a Windows service that forwards TCP ports, one PortRedirector for each enabled entry in
 * appSettings. OnStart marks the service active and builds the redirectors through LoadConfig.
 * OnStop clears the active flag and stops every listener through listClear. A FileSystemWatcher on
 * portlist.config in the executable's folder triggers a full reload, and the active flag keeps
 * that reload from reopening ports after a stop. Messages from the redirectors and configuration
 * failures go to the Application event log.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Configuration.Install;
using System.Threading;
using System.ServiceProcess;
using System.Diagnostics;
using System.Security.Permissions;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Fenrotec.OverSslClient
{
    public class OverSslClient : ServiceBase
    {
        /// <summary>
        /// Holds the redirectors whose listeners are open; only listClear and LoadConfig change it,
        /// both under the instance lock.
        /// </summary>
        private List<PortRedirector> prlist = new List<PortRedirector>();
        private System.Timers.Timer timer;
        /// <summary>
        /// OnStart sets it and OnStop clears it; LoadConfig does nothing while it is false.
        /// </summary>
        private bool active;

        private System.ComponentModel.IContainer components = null;
        private System.IO.FileSystemWatcher configFileWatcher;
        private System.Diagnostics.EventLog eventLog;
        /// <summary>
        /// Bound to this service's own name so the timer can stop the running service.
        /// </summary>
        private System.ServiceProcess.ServiceController serviceController;

        /// <summary>
        /// サービスクラス。
        /// </summary>
        [EnvironmentPermission(SecurityAction.LinkDemand, Unrestricted = true)]
        public OverSslClient()
        {
            InitializeComponent();

            // The watcher looks for portlist.config next to the executable, not in the current
            // directory.
            this.configFileWatcher.Path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// 開始時のイベント
        /// </summary>
        /// <param name="args">引数</param>
        protected override void OnStart(string[] args)
        {
            // Past a fixed cutoff the start is refused: the entry is logged and the exception
            // makes the service fail to start.
            if (DateTime.Now >= new DateTime(2010, 7, 1))
            {
                eventLog.WriteEntry("期限切れです。");
                throw new ApplicationException("期限切れです。");
            }

            this.active = true;
            this.LoadConfig();

            // タイマーを初期化
            timer = new System.Timers.Timer();
            // 180000 ms is three minutes; after that timer_Elapsed stops the service.
            timer.Interval = 180000;
            timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
            timer.Enabled = true;
        }

        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            eventLog.WriteEntry("時間切れです。停止します。");
            // The stop request goes through the Service Control Manager, which then calls OnStop
            // on this instance.
            this.serviceController.Stop();
        }

        /// <summary>
        /// 停止時のイベント
        /// </summary>
        protected override void OnStop()
        {
            this.timer.Dispose();
            this.timer = null;
            // active is cleared before listClear, so a reload that reaches LoadConfig after this
            // point returns without opening ports.
            this.active = false;
            this.listClear();
        }

        // listClear and LoadConfig run one thread at a time, so concurrent reloads and OnStop
        // never change prlist together.
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void listClear()
        {
            // Works on a copy so entries can be removed from prlist during the loop. A failing
            // Stop is ignored, so one bad listener never keeps the rest open.
            if (this.prlist.Count > 0)
            {
                PortRedirector[] tmplist = this.prlist.ToArray();
                foreach (PortRedirector item in tmplist)
                {
                    this.prlist.Remove(item);
                    try { item.Listener.Stop(); } catch { }
                }
            }
        }

        /// <summary>
        /// Runs on a watcher thread. Old listeners are stopped first, then the appSettings section
        /// is re-read and LoadConfig is retried until it completes, with a warning logged for each
        /// failed attempt. LoadConfig catches failures for each entry itself, so only errors in
        /// reading the settings reach this loop.
        /// </summary>
        private void configFileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            this.listClear();
            bool loaded = false;
            while (!loaded)
            {
                try
                {
                    // Without RefreshSection, ConfigurationManager keeps returning the cached
                    // values read earlier.
                    ConfigurationManager.RefreshSection("appSettings");
                    this.LoadConfig();
                    loaded = true;
                }
                catch (Exception ex)
                {
                    eventLog.WriteEntry("設定の読み込みに失敗しました。" + Environment.NewLine + ex.ToString(), EventLogEntryType.Warning);
                }
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void LoadConfig()
        {
            if (!this.active) { return; }
            // Clearing here too means every load, from OnStart or from a reload, starts from an
            // empty list.
            this.listClear();
            // Pauses one second between stopping the old listeners and binding new ones, which may
            // use the same ports.
            Thread.Sleep(1000);

            foreach (string key in ConfigurationManager.AppSettings.Keys)
            {
                string setting = ConfigurationManager.AppSettings.Get(key);
                Match m = Regex.Match(setting, @"^(.)([-\.\w]*),([-\.\w]+):(\d+),([-\.\w]+):(\d+),(.)$");
                // Entries that fail to match, or whose flag is not "+", are skipped silently, so
                // an entry is switched off by changing its first character.
                if (m.Success && m.Groups[1].Value == "+")
                {
                    string fhost = m.Groups[3].Value;
                    string fport = m.Groups[4].Value;
                    string thost = m.Groups[5].Value;
                    string tport = m.Groups[6].Value;
                    string sw = m.Groups[7].Value;
                    try
                    {
                        PortData catchport = new PortData(String.Format("{0}:{1}", fhost, fport));
                        PortData targetport = new PortData(String.Format("{0}:{1}", thost, tport));
                        // Only the exact mode "S" enables SSL toward the target; any other
                        // character forwards plain TCP.
                        PortConnectData pcd = new PortConnectData(catchport, targetport, (sw == "S"));
                        // The constructor already opens the listener, so a port in use or an
                        // unresolvable host throws here, and only that entry is logged and left
                        // out.
                        PortRedirector pr = new PortRedirector(pcd);
                        // The constructor raises its first message before this subscription, so
                        // that message is not logged.
                        pr.GetMessage += new EventHandler<PortRedirector.MessageEventArgs>(this.GetMessage);
                        prlist.Add(pr);
                    }
                    catch (Exception ex)
                    {
                        // 失敗を記録
                        eventLog.WriteEntry("設定 「" + m.Groups[0].Value + "」 のアクティブ化に失敗しました。" + Environment.NewLine + ex.ToString(), EventLogEntryType.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// PortRedirectorからのメッセージを受け取るハンドラ
        /// </summary>
        /// <param name="sender">送信側</param>
        /// <param name="e">送信文字列</param>
        private void GetMessage(object sender, PortRedirector.MessageEventArgs e)
        {
            eventLog.WriteEntry(e.Message);
        }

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
