/*
 * Tests both service executables together, then the current OverSsl service in detail.
 * BothServicesTests runs each executable under mono-service to see its start refused for expiry,
 * and drives each Installer through Commit, Uninstall, Install and Rollback against a fake running
 * process. OverSslTests feeds the current service lines in the manager's key format, built by
 * Rule. It checks the single load report, forwarding by address or resolved host name, TLS
 * authentication, reload on config writes, the trial timer, OnStop and relay shutdown. The
 * InstallBase alias names the assembly holding the installer base type.
 */
extern alias InstallBase;

using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Fenrotec.OverSsl;
using Xunit;
using CurrentService = Fenrotec.OverSsl.OverSslClient;

namespace Fenrotec.Tests
{
    public class BothServicesTests
    {
        [Theory]
        [InlineData("OverSsl.exe")]
        [InlineData("OverSslClient/OverSslClient.exe")]
        public void Start_IsRefusedAfterTheExpiryDate(string exe)
        {
            EventLogFolder log = new EventLogFolder();
            // The executables are found from the test binary's folder, five levels up and then
            // under bin.
            string path = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../bin", exe));

            // mono-service runs in the foreground with its lock file in the log folder. Exit code
            // 1 marks the refused start, and the only log entry must be the expiry message.
            Assert.Equal(1, Net.Run("mono-service", "--no-daemon -l:" + Path.Combine(log.Folder, "lock") + " " + path));
            Assert.Contains("期限切れです。", log.Entries.Single());
        }

        // Plays InstallUtil's part: Mono's installutil never calls Uninstall.
        [Theory]
        [InlineData(typeof(Fenrotec.OverSsl.Installer), "OverSsl.exe")]
        [InlineData(typeof(Fenrotec.OverSslClient.Installer), "OverSslClient.exe")]
        public void Installer_RegistersAndStartsThenStopsAndUnregisters(Type type, string exe)
        {
            EventLogFolder log = new EventLogFolder();
            // Each installer is created by reflection and cast to the aliased base type, so its
            // install steps can be called directly.
            InstallBase::System.Configuration.Install.Installer installer = (InstallBase::System.Configuration.Install.Installer)Activator.CreateInstance(type);
            using (Registration registration = new Registration(installer, exe))
            {
                // While registered, Registration.File holds the path of the installer's assembly.
                Assert.Equal(type.Assembly.Location, File.ReadAllText(Registration.File));
                // Commit starts the service under mono-service, where its OnStart refuses today.
                installer.Commit(new Hashtable());
                Assert.NotNull(log.Wait("期限切れです。"));
                // The refused mono-service removes its lock file after the log entry; the fake writes its own after that.
                Assert.True(Net.Until(() => !File.Exists("/tmp/" + exe + ".lock")));

                // The controller sees the fake process as the running service. Uninstall must stop
                // it within five seconds and remove the registration file.
                Process running = registration.FakeRunning();
                installer.Uninstall(new Hashtable());
                Assert.True(running.WaitForExit(5000));
                Assert.False(File.Exists(Registration.File));

                // Install followed by Rollback must undo in the same way: the process ends and the
                // file is gone.
                installer.Install(new Hashtable());
                running = registration.FakeRunning();
                installer.Rollback(new Hashtable());
                Assert.True(running.WaitForExit(5000));
                Assert.False(File.Exists(Registration.File));
            }
        }
    }

    public class OverSslTests
    {
        internal static string Rule(string tag, int lp, string rh, string ri, int rp, string rs)
        {
            return string.Format("{0}, LI=127.0.0.1, LM=v4, LP={1}, RH={2}, RI={3}, RM=v4, RP={4}, RS={5}", tag, lp, rh, ri, rp, rs);
        }

        [Fact]
        public void LoadConfig_ListensForEachGoodRuleAndReportsEveryOtherOnce()
        {
            // This listener keeps a system-chosen port taken, so the +taken rule cannot listen
            // there.
            TcpListener taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            int good = Net.FreePort();
            // Each pair is a rule line and the message its report must show right after the quoted
            // line. Only +good should end up listening.
            string[][] rules =
            {
                // An unresolvable host name is reported for its rule alone; the rules after it still load.
                new[] { Rule("+nohost", 1, "no-such-host.invalid", "", 9, "off"), "はリモートIPアドレスまたはリモートホスト名に誤りがあります。" },
                new[] { Rule("+good", good, "", "127.0.0.1", 9, "off"), "のインスタンス化を完了しました。" },
                new[] { Rule("-off", Net.FreePort(), "", "127.0.0.1", 9, "off"), "は無効な設定です。" },
                new[] { "+short, LI=127.0.0.1, LP=1", "は誤った設定です。" },
                new[] { Rule("+badlocal", 1, "", "127.0.0.1", 9, "off").Replace("LI=127.0.0.1", "LI=300.0.0.1"), "はローカルIPアドレスに誤りがあります。" },
                new[] { Rule("+noremote", 1, "", "", 9, "off"), "はリモートIPアドレスまたはリモートホスト名に誤りがあります。" },
                new[] { Rule("+bigport", 70000, "", "127.0.0.1", 9, "off"), "はローカルポート番号に誤りがあります。" },
                new[] { Rule("+bigremote", 1, "", "127.0.0.1", 70000, "off"), "はリモートポート番号に誤りがあります。" },
                new[] { Rule("+taken", taken.Port(), "", "127.0.0.1", 9, "off"), "のインスタンス化に失敗しました。" },
            };

            using (ServiceDomain s = new ServiceDomain(typeof(CurrentService), rules.Select(r => r[0]).ToArray()))
            {
                // The whole load is reported in one entry, and Single fails if there are more.
                string entry = s.Log.Entries.Single();
                Assert.Contains("設定を読み込みました。", entry);
                foreach (string[] r in rules)
                {
                    // Each rule appears in quotes followed by its own message.
                    Assert.Contains("\"" + r[0] + "\" " + r[1], entry);
                }
                Assert.Equal(1, s.Runner.Listeners);
                Assert.True(Net.Accepts(good));
            }
            taken.Stop();
        }

        [Fact]
        public void PlainRule_ForwardsEachConnectionToRemoteAddressOrResolvedHost()
        {
            TcpListener echo = Net.EchoServer();
            int byAddress = Net.FreePort(), byName = Net.FreePort();
            using (new ServiceDomain(typeof(CurrentService),
                Rule("+address", byAddress, "", "127.0.0.1", echo.Port(), "off"),
                Rule("+name", byName, "localhost", "", echo.Port(), "off")))
            {
                Assert.Equal("one", Net.RoundTrip(byAddress, "one"));
                Assert.Equal("two", Net.RoundTrip(byAddress, "two"));
                Assert.Equal("three", Net.RoundTrip(byName, "three"));
            }
            echo.Stop();
        }

        [Fact]
        public void SslRule_AuthenticatesRemoteByHostNameAndDropsClientOnFailedHandshake()
        {
            int trustedPort, untrustedPort;
            using (Process trusted = Net.TlsServer(true, out trustedPort))
            using (Process untrusted = Net.TlsServer(false, out untrustedPort))
            {
                int good = Net.FreePort(), bad = Net.FreePort();
                // Both rules give a host name as well as an address, and the remote is
                // authenticated by that host name.
                using (ServiceDomain s = new ServiceDomain(typeof(CurrentService),
                    Rule("+good", good, "localhost", "127.0.0.1", trustedPort, "on"),
                    Rule("+bad", bad, "localhost", "127.0.0.1", untrustedPort, "on")))
                {
                    Assert.StartsWith("HTTP/1.0 200 ok", Net.RoundTrip(good, "GET / HTTP/1.0\r\n\r\n"));
                    // The failed handshake drops the client without a byte, and the logged
                    // callback exception is an AuthenticationException.
                    Assert.Equal("", Net.RoundTrip(bad, ""));
                    Assert.Contains("AuthenticationException", s.Log.Wait("Exception occured at async-callback."));
                }
                trusted.Kill();
                untrusted.Kill();
            }
        }

        [Fact]
        public void ConfigWrite_DropsListenersAndLoadsRulesAgain()
        {
            TcpListener echo = Net.EchoServer();
            int port = Net.FreePort();
            using (ServiceDomain s = new ServiceDomain(typeof(CurrentService), Rule("+r", port, "", "127.0.0.1", echo.Port(), "off")))
            {
                string watched = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portlist.config");
                File.WriteAllText(watched, File.ReadAllText(watched));

                // At least two load reports are needed, one from start and one from the write.
                Assert.True(Net.Until(() => s.Log.Entries.Count(e => e.Contains("設定を読み込みました。")) >= 2));
                // One write raises more than one change, and their reloads run in turn: wait for the last.
                s.Log.Settle("設定を読み込みました。");
                Assert.Equal(1, s.Runner.Listeners);
                // After the reload the new listener still forwards to the echo server.
                Assert.Equal("again", Net.RoundTrip(port, "again"));
            }
            echo.Stop();
        }

        [Fact]
        public void TrialTimer_LogsAndStopsTheServiceThroughTheController()
        {
            // No rules are needed; the timer's handler alone must stop the registered service.
            using (ServiceDomain s = new ServiceDomain(typeof(CurrentService)))
            using (Registration registration = new Registration(new Fenrotec.OverSsl.Installer(), "OverSsl.exe"))
            {
                Process running = registration.FakeRunning();
                s.Runner.Invoke("timer_Elapsed", null, null);

                Assert.NotNull(s.Log.Wait("時間切れです。停止します。"));
                Assert.True(running.WaitForExit(5000));
            }
        }

        [Fact]
        public void OnStop_FreesEveryPort()
        {
            int port = Net.FreePort();
            using (ServiceDomain s = new ServiceDomain(typeof(CurrentService), Rule("+s", port, "", "127.0.0.1", 9, "off")))
            {
                // Calling OnStop directly must close every listener and free the port.
                s.Runner.Invoke("OnStop");

                Assert.Equal(0, s.Runner.Listeners);
                Assert.False(Net.Accepts(port));
            }
        }

        [Fact]
        public void PortConnectData_RejectsMissingAddressesAndPortsOutOfRange()
        {
            IPAddress lo = IPAddress.Loopback;
            // Null addresses throw ArgumentNullException and ports outside 0 to 65535 throw
            // ArgumentOutOfRangeException, each naming its parameter. The last two arguments are
            // null in every case.
            Assert.Throws<ArgumentNullException>("localAddr", () => new PortConnectData(null, 1, lo, 1, null, null));
            Assert.Throws<ArgumentNullException>("remoteAddr", () => new PortConnectData(lo, 1, null, 1, null, null));
            Assert.Throws<ArgumentOutOfRangeException>("localPort", () => new PortConnectData(lo, 65536, lo, 1, null, null));
            Assert.Throws<ArgumentOutOfRangeException>("remotePort", () => new PortConnectData(lo, 1, lo, -1, null, null));
        }

        [Fact]
        public void Relay_EitherSideClosingEndsTheSession()
        {
            ManualResetEvent remoteEnded = new ManualResetEvent(false);
            // closing's handler returns at once. reading's handler copies until end of stream and
            // then sets remoteEnded.
            TcpListener closing = Net.Server(st => { });
            TcpListener reading = Net.Server(st => { st.CopyTo(Stream.Null); remoteEnded.Set(); });
            TcpListener late = Net.LateReplyServer();
            int toClosing = Net.FreePort(), toReading = Net.FreePort(), toLate = Net.FreePort();
            using (new ServiceDomain(typeof(CurrentService),
                Rule("+closing", toClosing, "", "127.0.0.1", closing.Port(), "off"),
                Rule("+reading", toReading, "", "127.0.0.1", reading.Port(), "off"),
                Rule("+late", toLate, "", "127.0.0.1", late.Port(), "off")))
            {
                // The client's half-close reaches the remote, and its later reply still comes back.
                Assert.Equal("late", Net.RoundTrip(toLate, "request"));

                using (TcpClient c = new TcpClient("127.0.0.1", toClosing))
                {
                    c.ReceiveTimeout = 10000;
                    // A Read returning 0 means the relay passed the remote's close on to the
                    // client, and the ten-second timeout bounds the wait.
                    Assert.Equal(0, c.GetStream().Read(new byte[1], 0, 1));
                }

                // Closing the client at once must reach the remote as end of stream, which sets
                // remoteEnded.
                new TcpClient("127.0.0.1", toReading).Close();
                Assert.True(remoteEnded.WaitOne(10000));
            }
            closing.Stop();
            reading.Stop();
            late.Stop();
        }
    }
}
