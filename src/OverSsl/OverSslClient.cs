/*
 * Runs as a Windows service that opens one TCP port redirector for each valid appSettings entry,
 * with optional SSL on the remote side. OnStart refuses to run past a fixed cutoff, then loads the
 * configuration and starts a timer that stops the service when it fires. A file watcher on
 * portlist.config in the executable's directory triggers a reload: the redirectors are stopped,
 * the appSettings section is refreshed and every entry is parsed again. LoadConfig and listClear
 * lock the instance and share prlist, and active stops LoadConfig from doing anything outside
 * OnStart..OnStop. Each load writes one event log entry listing the successes and the errors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Timers;
using System.Threading;
using System.IO;
using System.Configuration;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Fenrotec.OverSsl
{
    /// <summary>
    /// OverSslClientを表現するクラスです。
    /// </summary>
    public partial class OverSslClient : ServiceBase
    {
        /// <summary>
        /// Created in OnStart and disposed and set to null in OnStop; its Elapsed handler stops the
        /// service.
        /// </summary>
        private System.Timers.Timer timer = null;
        /// <summary>
        /// Set before the first LoadConfig and cleared in OnStop; LoadConfig returns at once while
        /// it is false, so a file change after a stop opens no ports.
        /// </summary>
        private bool active = false;
        /// <summary>
        /// Running redirectors, one for each accepted setting; LoadConfig adds entries and
        /// listClear removes them, and both hold the instance lock.
        /// </summary>
        private List<PortRedirector> prlist = new List<PortRedirector>();

        /// <summary>
        /// OverSslClientのコンストラクタです。コンポーネントの初期化もここで行われます。
        /// </summary>
        [System.Security.Permissions.EnvironmentPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, Unrestricted = true)]
        public OverSslClient()
        {
            InitializeComponent();
            // The watcher's path is the directory of the running executable, so only a
            // portlist.config beside the service binary triggers reloads.
            this.configFileWatcher.Path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// サービスの開始に実行されます。
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            // Past a fixed cutoff the start is refused: the message is logged and the exception
            // makes the start fail before any port is opened.
            if (DateTime.Now >= new DateTime(2010, 7, 1))
            {
                this.eventLog.WriteEntry("期限切れです。");
                throw new ApplicationException("期限切れです。");
            }

            // This must be set before LoadConfig, which otherwise returns without opening
            // anything.
            this.active = true;

            this.LoadConfig();

            this.timer = new System.Timers.Timer();
            // 180000 ms is three minutes. A System.Timers.Timer repeats by default, so Elapsed
            // fires every three minutes until OnStop disposes it.
            this.timer.Interval = 180000;
            this.timer.Elapsed += new System.Timers.ElapsedEventHandler(this.timer_Elapsed);
            this.timer.Enabled = true;
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.eventLog.WriteEntry("時間切れです。停止します。");
            // Stop goes through the service control manager, which then calls OnStop; that
            // disposes this timer and stops every listener.
            this.serviceController.Stop();
        }

        /// <summary>
        /// サービスの停止に実行されます。
        /// </summary>
        protected override void OnStop()
        {
            this.timer.Dispose();
            this.timer = null;
            // Cleared before listClear, so a reload that takes the lock after this point finds
            // active false and reopens nothing.
            this.active = false;
            this.listClear();
        }

        /// <summary>
        /// Stops every listener and empties prlist. A failure to stop one listener does not keep
        /// the others from stopping. It and LoadConfig run one thread at a time, so concurrent
        /// reloads and OnStop never change prlist together.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void listClear()
        {
            if (this.prlist.Count > 0)
            {
                // The loop runs over a copy because entries are removed from prlist inside it, and
                // removing from a List while enumerating it would throw.
                PortRedirector[] redirectors = this.prlist.ToArray();

                foreach (PortRedirector redirector in redirectors)
                {
                    // The entry is removed before Stop, so a listener whose Stop throws is still
                    // dropped from the list.
                    this.prlist.Remove(redirector);
                    try
                    {
                        // Stopping a listener completes its pending accept, so that redirector's
                        // callback fails in EndAcceptTcpClient and reports the exception through
                        // GetMessage. Connections that are already being relayed are not closed
                        // here.
                        redirector.Listener.Stop();
                    }
                    catch
                    {
                        // 無視
                    }
                }
            }
        }

        private void configFileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            // The old listeners are stopped first so their ports are free by the time LoadConfig
            // binds them again.
            this.listClear();

            try
            {
                // RefreshSection drops the cached appSettings, so the next AppSettings read comes
                // from the file on disk rather than from the values loaded earlier.
                ConfigurationManager.RefreshSection("appSettings");
                this.LoadConfig();
            }
            catch (Exception ex)
            {
                // A failed reload is logged as a warning and does not stop the service.
                this.eventLog.WriteEntry("設定の読み込みに失敗しました。" + Environment.NewLine + ex.ToString(), EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// Reads each appSettings value as one port mapping and starts a PortRedirector for each
        /// one that is valid and enabled. The checks run in a fixed order; the first one that fails
        /// adds one line to error for that setting, and later settings are still processed. An
        /// accepted value starts with '+' and carries ' LI=' with a parsable address, ' LM=v4', '
        /// LP=8080', ' RH=relay', ' RI=', ' RM=v4', ' RP=443' and ' RS=on'. Each key is preceded by
        /// whitespace and followed by a comma or the end of the value.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void LoadConfig()
        {
            // Nothing happens while the service is not active, which covers file changes seen
            // before OnStart or after OnStop.
            if (!this.active)
            {
                return;
            }

            // Clearing here covers the first load from OnStart as well as reloads. The lock is
            // reentrant, so this nested synchronized call from the same thread does not block.
            this.listClear();

            // ファイル書き込みからイベントが発生するまでに約500msの遅延が発生する。
            // ロック等の処理はめんどくさそうなので妥協
            Thread.Sleep(1000);

            // Both strings collect one line per setting and are written together as a single event
            // log entry in finally.
            string error = string.Empty;
            string success = string.Empty;

            try
            {
                // Settings are read by position, so every key in appSettings is parsed; key names
                // play no other part.
                for (int i = 0; i < ConfigurationManager.AppSettings.Count; i++)
                {
                    string setting = ConfigurationManager.AppSettings[i];

                    // Empty values are skipped and appear in neither list.
                    if (string.IsNullOrEmpty(setting))
                    {
                        continue;
                    }

                    // [2010/04/08]パースを行うための正規表現
                    Match tagMatch = Regex.Match(setting, @"^(\+|\-)(.*?)(,|$)");

                    // [2010/04/08]LIパース(IPアドレス）
                    Match liMatch = Regex.Match(setting, @"\sLI=(.+?)(,|$)");

                    // [2010/04/08]LMパース(IPバージョン）
                    Match lmMatch = Regex.Match(setting, @"\sLM=(v4|v6)(,|$)");

                    // [2010/04/08]LPパース(ポート番号）
                    Match lpMatch = Regex.Match(setting, @"\sLP=(\d+?)(,|$)");

                    // [2010/04/08]RHパース(ホスト名）
                    Match rhMatch = Regex.Match(setting, @"\sRH=(.*?)(,|$)");

                    // [2010/04/08]RIパース(IPアドレス）
                    Match riMatch = Regex.Match(setting, @"\sRI=(.*?)(,|$)");

                    // [2010/04/08]RMパース(IPバージョン）
                    Match rmMatch = Regex.Match(setting, @"\sRM=(v4|v6)(,|$)");

                    // [2010/04/08]RPパース(ポート番号）
                    Match rpMatch = Regex.Match(setting, @"\sRP=(\d+?)(,|$)");

                    // [2010/04/29]RSパース(リモートサーバへのSSL接続）
                    Match rsMatch = Regex.Match(setting, @"\sRS=(on|off)(,|$)");

                    // Every pattern must match. A value that lacks a key, gives LM or RM other
                    // than v4 or v6, or gives RS other than on or off is rejected here without
                    // naming the key that failed. A key must be preceded by whitespace, so ',LI='
                    // with no space does not match.
                    if (!tagMatch.Success || !liMatch.Success || !lmMatch.Success ||
                        !lpMatch.Success || !rhMatch.Success || !riMatch.Success ||
                        !rmMatch.Success || !rpMatch.Success || !rsMatch.Success)
                    {
                        error += string.Format(
                            "\"{0}\" は誤った設定です。{1}",
                            setting,
                            Environment.NewLine);
                    }
                    else
                    {
                        // [2010/04/08]有効フラグ
                        bool enabled = tagMatch.Success ? tagMatch.Groups[1].Value == "+" : false;

                        // A leading '-' disables the entry: it passes every pattern but is listed
                        // under error and opens no port.
                        if (!enabled)
                        {
                            error += string.Format(
                                "\"{0}\" は無効な設定です。{1}",
                                setting,
                                Environment.NewLine);
                        }
                        else
                        {
                            // Both TryParse calls below use this out variable, and its value is
                            // only taken when that TryParse returned true.
                            IPAddress ip_tmp = null;

                            // [2010/04/08]その他各値のパース(IPアドレス。未記入だったらnull）
                            IPAddress la = liMatch.Success &&
                                IPAddress.TryParse(liMatch.Groups[1].Value, out ip_tmp) ?
                                ip_tmp : null;

                            // LI must be a literal address; unlike RH, it is never resolved by
                            // DNS.
                            if (la == null)
                            {
                                error += string.Format(
                                    "\"{0}\" はローカルIPアドレスに誤りがあります。{1}",
                                    setting,
                                    Environment.NewLine);
                            }
                            else
                            {
                                // [2010/04/08]RIパース(IPアドレス。未記入だったらnull）
                                IPAddress ra = riMatch.Success &&
                                    IPAddress.TryParse(riMatch.Groups[1].Value, out ip_tmp) ?
                                    ip_tmp : null;

                                // A literal RI address takes precedence. RH is resolved by DNS
                                // only when RI is empty or not an address, and the first returned
                                // address is used. A name that does not resolve leaves ra null, so
                                // only this rule is reported.
                                if (ra == null && rhMatch.Success && !string.IsNullOrEmpty(rhMatch.Groups[1].Value))
                                {
                                    // IPアドレスが取得できなかった場合はドメイン名を参照する
                                    try
                                    {
                                        IPAddress[] ras = Dns.GetHostAddresses(rhMatch.Groups[1].Value);
                                        ra = ras.Length > 0 ? ras[0] : null;
                                    }
                                    catch
                                    {
                                        // 解決できなければ下でエラーとする
                                    }
                                }

                                // This is reached when RI is not an address and RH is empty,
                                // cannot be resolved or resolves to no address.
                                if (ra == null)
                                {
                                    error += string.Format(
                                        "\"{0}\" はリモートIPアドレスまたはリモートホスト名に誤りがあります。{1}",
                                        setting,
                                        Environment.NewLine);
                                }
                                else
                                {
                                    // [2010/04/29]RHが空であればRIを使う。両方空であればエラー。
                                    string rdomain = rhMatch.Success ? rhMatch.Groups[1].Value : null;
                                    // rdomain is the RH text when RH is present and the RI text
                                    // otherwise. With RS=on it is the name the remote certificate
                                    // is checked against, so an entry with only RI checks the
                                    // certificate against the address text.
                                    rdomain = string.IsNullOrEmpty(rdomain) && riMatch.Success
                                        ? riMatch.Groups[1].Value : rdomain;

                                    if (string.IsNullOrEmpty(rdomain))
                                    {
                                        error += string.Format(
                                            "\"{0}\" はリモートホスト名またはリモートIPアドレスに誤りがあります。{1}",
                                            setting,
                                            Environment.NewLine);
                                    }
                                    else
                                    {
                                        // [2010/04/29]sslパース(リモートサーバへのSSL接続フラグ）
                                        bool ssl = rsMatch.Success ? rsMatch.Groups[1].Value == "on" : false;

                                        // temp receives both port parses. A digit string that
                                        // overflows int, such as LP=99999999999, fails TryParse
                                        // and becomes -1.
                                        int temp = 0;

                                        // [2010/04/08]LPパース(ポート番号）
                                        int lp = lpMatch.Success && int.TryParse(lpMatch.Groups[1].Value, out temp)
                                            ? temp : -1;

                                        // [2010/04/08]RPパース(ポート番号）
                                        int rp = rpMatch.Success && int.TryParse(rpMatch.Groups[1].Value, out temp)
                                            ? temp : -1;

                                        // IPEndPoint.MaxPort is 65535, so LP=70000 is rejected
                                        // here. LP=0 passes and lets the listener bind to a port
                                        // chosen by the system.
                                        if (lp < 0 || lp > IPEndPoint.MaxPort)
                                        {
                                            error += string.Format(
                                                "\"{0}\" はローカルポート番号に誤りがあります。{1}",
                                                setting,
                                                Environment.NewLine);
                                        }
                                        else if (rp < 0 || rp > IPEndPoint.MaxPort)
                                        {
                                            error += string.Format(
                                                "\"{0}\" はリモートポート番号に誤りがあります。{1}",
                                                setting,
                                                Environment.NewLine);
                                        }
                                        else
                                        {
                                            // Constructing the redirector binds and starts the
                                            // listener. A port already in use or a local address
                                            // that does not belong to this machine throws here, so
                                            // the setting is listed as failed and nothing is added
                                            // to prlist.
                                            try
                                            {
                                                // リモートSSL時はrdomain=hostname=SSL設定となる
                                                PortConnectData pcd = new PortConnectData(la, lp, ra, rp, ssl ? rdomain : null, setting);

                                                PortRedirector pr = new PortRedirector(pcd);
                                                // Only messages raised with release set reach this
                                                // handler; those come from the accept callback's
                                                // exception report.
                                                pr.GetMessage += new EventHandler<PortRedirector.MessageEventArgs>(this.pr_GetMessage);

                                                // The entry is added only after its listener has
                                                // started, so every entry in prlist has a running
                                                // listener for listClear to stop.
                                                this.prlist.Add(pr);
                                                success += string.Format(
                                                    "\"{0}\" のインスタンス化を完了しました。{1}",
                                                    setting,
                                                    Environment.NewLine);
                                            }
                                            catch
                                            {
                                                error += string.Format(
                                                    "\"{0}\" のインスタンス化に失敗しました。{1}",
                                                    setting,
                                                    Environment.NewLine);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // 設定読み込みループの制御から抜けた
                error += string.Format(
                    "設定読み込み時に例外が発生しました。{0}{1}",
                    Environment.NewLine,
                    ex.ToString());
            }
            finally
            {
                // One entry is written for each load, even when nothing succeeded, and it has the
                // default Information type.
                this.eventLog.WriteEntry(string.Format(
                    "設定を読み込みました。-----{0}{1}-----{2}{3}",
                    Environment.NewLine,
                    success,
                    Environment.NewLine,
                    error));
            }
        }

        private void pr_GetMessage(object sender, PortRedirector.MessageEventArgs e)
        {
            // This handler runs on the redirector's callback thread, and PortRedirector ignores
            // any exception it throws.
            this.eventLog.WriteEntry(e.Message);
        }
    }
}
