extern alias InstallBase;

using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace Fenrotec.Tests
{
    /// <summary>
    /// Runs one service in an AppDomain of its own whose configuration holds the given rules (under Mono a
    /// process keeps the appSettings it first read), set up as OnStart sets it up after its expiry check:
    /// active, LoadConfig, then the timer (here left disabled). Its event log goes to a folder of its own.
    /// </summary>
    sealed class ServiceDomain : IDisposable
    {
        private readonly AppDomain domain;
        internal readonly ServiceRunner Runner;
        internal readonly EventLogFolder Log = new EventLogFolder();

        internal ServiceDomain(Type serviceType, params string[] rules)
        {
            string config = Path.Combine(this.Log.Folder, "service.config");
            File.WriteAllText(config, "<configuration><appSettings>" + string.Concat(rules.Select((r, i) =>
                "<add key=\"setting" + i + "\" value=\"" + SecurityElement.Escape(r) + "\" />")) + "</appSettings></configuration>");
            this.domain = AppDomain.CreateDomain(this.Log.Folder, null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            this.Runner = (ServiceRunner)this.domain.CreateInstanceAndUnwrap(typeof(ServiceRunner).Assembly.FullName, typeof(ServiceRunner).FullName);
            this.Runner.Start(serviceType.AssemblyQualifiedName);
        }

        public void Dispose()
        {
            try { this.Runner.Set("active", false); this.Runner.Invoke("listClear"); } catch { }
            try { AppDomain.Unload(this.domain); } catch (CannotUnloadAppDomainException) { }
        }
    }

    /// <summary>The service inside its AppDomain; its private members are reached by name.</summary>
    public sealed class ServiceRunner : MarshalByRefObject
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private ServiceBase service;

        public void Start(string serviceType)
        {
            this.service = (ServiceBase)Activator.CreateInstance(Type.GetType(serviceType));
            this.Set("active", true);
            this.Invoke("LoadConfig");
            this.Set("timer", new System.Timers.Timer(180000));
        }

        public object Invoke(string method, params object[] args)
        {
            try
            {
                return this.service.GetType().GetMethod(method, Any).Invoke(this.service, args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        public void Set(string field, object value)
        {
            this.service.GetType().GetField(field, Any).SetValue(this.service, value);
        }

        public int Listeners
        {
            get { return ((ICollection)this.service.GetType().GetField("prlist", Any).GetValue(this.service)).Count; }
        }
    }

    /// <summary>A scratch folder that Mono's event log writes into (MONO_EVENTLOG_TYPE=local:DIR).</summary>
    sealed class EventLogFolder
    {
        internal readonly string Folder = Net.TempFolder();

        internal EventLogFolder()
        {
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + this.Folder);
        }

        internal string[] Entries
        {
            get
            {
                string app = Path.Combine(this.Folder, "Application");
                return !Directory.Exists(app) ? new string[0] : Directory.GetFiles(app, "*.log")
                    .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f))).Select(File.ReadAllText).ToArray();
            }
        }

        /// <summary>The first entry holding the text, waited for; null if none came.</summary>
        internal string Wait(string text)
        {
            string entry = null;
            Net.Until(() => (entry = this.Entries.FirstOrDefault(e => e.Contains(text))) != null);
            return entry;
        }

        /// <summary>Waits until two seconds pass with no new entry holding the text.</summary>
        internal void Settle(string text)
        {
            int seen;
            do
            {
                seen = this.Entries.Count(e => e.Contains(text));
                Thread.Sleep(2000);
            }
            while (this.Entries.Count(e => e.Contains(text)) != seen);
        }
    }

    /// <summary>Loopback peers for the forwarders: an echo server, a TLS server and a client.</summary>
    static class Net
    {
        internal static string TempFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fenrotec-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        internal static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = l.Port();
            l.Stop();
            return port;
        }

        /// <summary>Sends the text, ends its sending side and reads the answer to its end.</summary>
        internal static string RoundTrip(int port, string text)
        {
            using (TcpClient c = new TcpClient("127.0.0.1", port))
            {
                c.ReceiveTimeout = 10000;
                byte[] data = Encoding.ASCII.GetBytes(text);
                c.GetStream().Write(data, 0, data.Length);
                c.Client.Shutdown(SocketShutdown.Send);
                return new StreamReader(c.GetStream(), Encoding.ASCII).ReadToEnd();
            }
        }

        /// <summary>Waits up to ten seconds for the condition.</summary>
        internal static bool Until(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        /// <summary>Accepts on a loopback port and serves each connection on a thread of its own, then closes it.</summary>
        internal static TcpListener Server(Action<Stream> serve)
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient c = l.AcceptTcpClient();
                        new Thread(() =>
                        {
                            using (c)
                            {
                                try { serve(c.GetStream()); } catch (IOException) { }
                            }
                        }) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                    // stopped
                }
            }) { IsBackground = true }.Start();
            return l;
        }

        internal static TcpListener EchoServer()
        {
            return Server(s => s.CopyTo(s));
        }

        /// <summary>Reads the request to its end, then answers "late" after more than a second.</summary>
        internal static TcpListener LateReplyServer()
        {
            return Server(s =>
            {
                s.CopyTo(Stream.Null);
                Thread.Sleep(1500);
                s.Write(Encoding.ASCII.GetBytes("late"), 0, 4);
            });
        }

        /// <summary>Whether a connection to the loopback port is accepted.</summary>
        internal static bool Accepts(int port)
        {
            try
            {
                new TcpClient("127.0.0.1", port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        internal static int Port(this TcpListener l)
        {
            return ((IPEndPoint)l.LocalEndpoint).Port;
        }

        private static readonly Lazy<string> certs = new Lazy<string>(() =>
        {
            // Two self-signed localhost certificates; only "trusted" goes into a scratch user store.
            string dir = TempFolder();
            foreach (string name in new[] { "trusted", "untrusted" })
            {
                Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost -addext subjectAltName=DNS:localhost"
                    + " -keyout " + name + ".key -out " + name + ".pem", dir);
            }
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            Run("cert-sync", "--quiet --user trusted.pem", dir);
            return dir;
        });

        /// <summary>openssl s_server on a loopback port, answering HTTP requests with a status page.</summary>
        internal static Process TlsServer(bool trusted, out int port)
        {
            string name = trusted ? "trusted" : "untrusted";
            port = FreePort();
            Process p = Process.Start(new ProcessStartInfo("openssl", "s_server -quiet -www -accept 127.0.0.1:" + port
                + " -cert " + name + ".pem -key " + name + ".key") { WorkingDirectory = certs.Value, UseShellExecute = false, RedirectStandardOutput = true });
            int accepting = port;
            Until(() => Accepts(accepting));
            return p;
        }

        internal static int Run(string file, string args, string dir = null)
        {
            using (Process p = Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = dir ?? ".", UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }

    /// <summary>Registers OverSslClient (both versions share the name) for the stand-in, and cleans up after.</summary>
    sealed class Registration : IDisposable
    {
        internal static readonly string File = Path.Combine(Path.GetTempPath(), "OverSslClient.service");
        private readonly string lockFile;
        internal Registration(InstallBase::System.Configuration.Install.Installer installer, string exeName)
        {
            this.lockFile = "/tmp/" + exeName + ".lock";
            installer.Install(new Hashtable());
        }

        /// <summary>Plays the running service: a sleeping process whose pid is in mono-service's lock file.</summary>
        internal Process FakeRunning()
        {
            Process p = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
            System.IO.File.WriteAllText(this.lockFile, p.Id.ToString());
            return p;
        }

        public void Dispose()
        {
            System.IO.File.Delete(File);
            System.IO.File.Delete(this.lockFile);
        }
    }
}
