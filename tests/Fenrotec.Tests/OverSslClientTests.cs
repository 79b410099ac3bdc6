/*
 * Runs the older OverSslClient service, aliased OlderService, inside a ServiceDomain given rule
 * lines, and checks what it listens on, forwards and logs. Rule builds that service's
 * comma-separated format: a tag whose leading '+' or '-' enables or disables the rule, the
 * listening host:port, the target host:port, and a switch set to "S" by the SSL tests and "N" by
 * the plain ones. Net supplies free ports, test servers and round trips. s.Runner reports the
 * listener count and calls the service's private handlers by name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Fenrotec.OverSslClient;
using Xunit;
using OlderService = Fenrotec.OverSslClient.OverSslClient;

namespace Fenrotec.Tests
{
    public class OverSslClientTests
    {
        private static string Rule(string tag, string from, string to, string sw)
        {
            return tag + "," + from + "," + to + "," + sw;
        }

        [Fact]
        public void LoadConfig_ListensForEachEnabledRuleAndWarnsOfOneThatFails()
        {
            // Port 0 lets the system pick a port, and this listener keeps it taken, so the rule
            // placed on it must fail to activate.
            TcpListener taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            // One free port per remaining rule; the Accepts check probes them in this order.
            int[] ports = Enumerable.Range(0, 5).Select(i => Net.FreePort()).ToArray();
            string failing = Rule("+taken", "127.0.0.1:" + taken.Port(), "127.0.0.1:9", "N");
            using (ServiceDomain s = new ServiceDomain(typeof(OlderService),
                Rule("+address", "127.0.0.1:" + ports[0], "127.0.0.1:9", "N"),
                failing,
                Rule("+name", "localhost:" + ports[1], "localhost:9", "N"),
                Rule("+any", "0.0.0.0:" + ports[2], "127.0.0.1:9", "N"),
                Rule("-off", "127.0.0.1:" + ports[3], "127.0.0.1:9", "N"),
                "+short,127.0.0.1:" + ports[4]))
            {
                // +address, +name and +any listen. +taken fails, -off is disabled, and +short has
                // no target or switch.
                Assert.Equal(3, s.Runner.Listeners);
                Assert.Equal(new[] { true, true, true, false, false }, ports.Select(Net.Accepts));
                // The warning quotes the failing rule line in full.
                Assert.Contains("設定 「" + failing + "」 のアクティブ化に失敗しました。", s.Log.Wait("のアクティブ化に失敗しました。"));
            }
            taken.Stop();
        }

        [Fact]
        public void PlainRule_ForwardsEachConnectionBothWays()
        {
            TcpListener echo = Net.EchoServer(), late = Net.LateReplyServer();
            int port = Net.FreePort(), toLate = Net.FreePort();
            using (new ServiceDomain(typeof(OlderService), Rule("+plain", "127.0.0.1:" + port, "localhost:" + echo.Port(), "N"),
                Rule("+late", "127.0.0.1:" + toLate, "localhost:" + late.Port(), "N")))
            {
                // Two round trips on one port show that each connection is forwarded on its own.
                Assert.Equal("one", Net.RoundTrip(port, "one"));
                Assert.Equal("two", Net.RoundTrip(port, "two"));
                // The client's half-close reaches the remote, and its later reply still comes back.
                Assert.Equal("late", Net.RoundTrip(toLate, "request"));
            }
            echo.Stop();
            late.Stop();
        }

        [Fact]
        public void SslRule_ForwardsToTrustedServerDropsOnFailedHandshakeAndLogsMessages()
        {
            int trustedPort, untrustedPort;
            // One TLS server is trusted and one is not, and their ports come back through the out
            // parameters.
            using (Process trusted = Net.TlsServer(true, out trustedPort))
            using (Process untrusted = Net.TlsServer(false, out untrustedPort))
            {
                int good = Net.FreePort(), bad = Net.FreePort();
                using (ServiceDomain s = new ServiceDomain(typeof(OlderService),
                    Rule("+good", "127.0.0.1:" + good, "localhost:" + trustedPort, "S"),
                    Rule("+bad", "127.0.0.1:" + bad, "localhost:" + untrustedPort, "S")))
                {
                    Assert.StartsWith("HTTP/1.0 200 ok", Net.RoundTrip(good, "GET / HTTP/1.0\r\n\r\n"));
                    Assert.NotNull(s.Log.Wait("SslStream Created"));
                    // An empty reply shows the client was dropped when the handshake with the
                    // untrusted server failed, and the failure is logged.
                    Assert.Equal("", Net.RoundTrip(bad, ""));
                    Assert.NotNull(s.Log.Wait("非同期接続要求処理中例外発生"));
                }
                trusted.Kill();
                untrusted.Kill();
            }
        }

        [Fact]
        public void ConfigWrite_LoadsRulesAgain()
        {
            int port = Net.FreePort();
            using (ServiceDomain s = new ServiceDomain(typeof(OlderService), Rule("+r", "127.0.0.1:" + port, "127.0.0.1:9", "N")))
            {
                string watched = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portlist.config");
                // Writing back the same content fires the file watcher without changing any rule.
                File.WriteAllText(watched, File.ReadAllText(watched));

                // The older version logs no load: the dropped listener's pending accept ends in the exception message.
                Assert.NotNull(s.Log.Wait("非同期接続要求処理中例外発生"));
                // One write raises more than one change, and their reloads run in turn: wait for the last.
                s.Log.Settle("非同期接続要求処理中例外発生");
                // The port is polled until the reloaded listener accepts again. Exactly one
                // listener then remains, so the old one was not kept beside it.
                Assert.True(Net.Until(() => Net.Accepts(port)));
                Assert.Equal(1, s.Runner.Listeners);
                Assert.True(Net.Accepts(port));
            }
        }

        [Fact]
        public void TrialTimerAndOnStop_StopTheServiceAndFreeEveryPort()
        {
            int port = Net.FreePort();
            using (ServiceDomain s = new ServiceDomain(typeof(OlderService), Rule("+s", "127.0.0.1:" + port, "127.0.0.1:9", "N")))
            using (Registration registration = new Registration(new Fenrotec.OverSslClient.Installer(), "OverSslClient.exe"))
            {
                Process running = registration.FakeRunning();
                // The trial timer's handler is called directly. It logs and then stops the
                // registered service through the controller, which ends the fake process.
                s.Runner.Invoke("timer_Elapsed", null, null);
                Assert.NotNull(s.Log.Wait("時間切れです。停止します。"));
                Assert.True(running.WaitForExit(5000));

                // A reload still running as the service stops leaves no listener behind.
                Thread reload = new Thread(() => s.Runner.Invoke("configFileWatcher_Changed", null, null));
                reload.Start();
                Thread.Sleep(300);
                s.Runner.Invoke("OnStop");
                reload.Join();
                Assert.Equal(0, s.Runner.Listeners);
                Assert.False(Net.Accepts(port));
            }
        }

        [Fact]
        public void PortData_TakesFirstPieceAsHostAndFirstLaterNumberAsPort()
        {
            PortData p = new PortData(":127.0.0.1::x:80:81");
            Assert.Equal("127.0.0.1", p.HostName);
            Assert.Equal(80, p.Port);
            Assert.Equal(IPAddress.Any, new PortData("0.0.0.0:80").HostAddress);
            Assert.Equal(IPAddress.IPv6Any, new PortData("::", 80).HostAddress);

            // Empty input throws ArgumentNullException. A missing port, a blank host or a negative
            // port throws ArgumentOutOfRangeException. Each exception names its parameter.
            Assert.Throws<ArgumentNullException>("nameandport", () => new PortData(""));
            Assert.Throws<ArgumentOutOfRangeException>("nameandport", () => new PortData("127.0.0.1"));
            Assert.Throws<ArgumentOutOfRangeException>("nameandport", () => new PortData(" :80"));
            Assert.Throws<ArgumentNullException>("hostname", () => new PortData(null, 80));
            Assert.Throws<ArgumentOutOfRangeException>("hostname", () => new PortData("  ", 80));
            Assert.Throws<ArgumentOutOfRangeException>("port", () => new PortData("127.0.0.1", -1));
        }

        [Fact]
        public void PortConnectData_RejectsMissingPorts()
        {
            PortData lo = new PortData("127.0.0.1", 1);
            Assert.Throws<ArgumentNullException>("catchPort", () => new PortConnectData(null, lo, false));
            Assert.Throws<ArgumentNullException>("targetPort", () => new PortConnectData(lo, null, false));
        }
    }
}
