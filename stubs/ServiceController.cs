// Stand-in for the Windows service control manager's System.ServiceProcess.ServiceController,
// compiled into each program only off Windows, where Mono's own throws NotImplementedException.
// A service is known when "<ServiceName>.service" in the temp folder holds its exe path (written by
// the ServiceInstaller stand-in); it runs under mono-service, whose lock file names its pid.
using System.Diagnostics;
using System.IO;

namespace System.ServiceProcess
{
    public class ServiceController
    {
        public string ServiceName { get; set; }

        // Nothing is cached: Status is read anew each time.
        public void Refresh()
        {
        }

        public ServiceControllerStatus Status
        {
            get
            {
                return this.Pid() > 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        public void Start()
        {
            if (this.Status != ServiceControllerStatus.Stopped)
            {
                throw new InvalidOperationException("Service " + this.ServiceName + " is already running.");
            }

            using (Process p = Process.Start(new ProcessStartInfo("mono-service", "\"" + this.ExePath() + "\"") { UseShellExecute = false }))
            {
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    throw new InvalidOperationException("Cannot start service " + this.ServiceName + ".");
                }
            }
        }

        public void Stop()
        {
            int pid = this.Pid();
            if (pid <= 0)
            {
                throw new InvalidOperationException("Service " + this.ServiceName + " is not running.");
            }

            // mono-service calls OnStop on SIGTERM.
            using (Process p = Process.Start(new ProcessStartInfo("kill", "-TERM " + pid) { UseShellExecute = false }))
            {
                p.WaitForExit();
            }
        }

        internal static string RegistrationPath(string serviceName)
        {
            return Path.Combine(Path.GetTempPath(), serviceName + ".service");
        }

        private string ExePath()
        {
            string path = RegistrationPath(this.ServiceName);
            if (!File.Exists(path))
            {
                throw new InvalidOperationException("Service " + this.ServiceName + " was not found.");
            }

            return File.ReadAllText(path).Trim();
        }

        // The pid in mono-service's lock file while that process lives, else 0.
        private int Pid()
        {
            string lockFile = "/tmp/" + Path.GetFileName(this.ExePath()) + ".lock";
            int pid;
            if (!File.Exists(lockFile) || !int.TryParse(File.ReadAllText(lockFile).Trim(), out pid))
            {
                return 0;
            }

            return Directory.Exists("/proc/" + pid) ? pid : 0;
        }
    }
}
