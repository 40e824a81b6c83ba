// Stand-in for System.ServiceProcess: the service controller over this machine's stand-in
// services. A service runs while its executable does; it is started from the placeholder beside
// this assembly and stopped by ending its process.
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Stubs;

namespace System.ServiceProcess
{
    /// <summary>
    /// Imitates the service controller: a service counts as Running only while its executable runs
    /// and Stopped otherwise, so unlike .NET it never reports a pending state, and Start launches
    /// that executable from this assembly's folder.
    /// </summary>
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController : Component
    {
        /// <summary>
        /// The services of this machine, by service name, and the executables they run.
        /// </summary>
        private static readonly Dictionary<string, string> Services = new Dictionary<string, string>
        {
            ["SPTimerV4"] = "OWSTIMER.EXE",
        };

        private readonly string name;

        public ServiceController(string name)
        {
            this.name = name;
        }

        public ServiceControllerStatus Status => Processes().Any() ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;

        public void Stop()
        {
            if (Status != ServiceControllerStatus.Running)
            {
                throw new InvalidOperationException($"Cannot stop {name} service on computer '.'.");
            }
            foreach (Process process in Processes())
            {
                process.Kill();
            }
        }

        public void Start()
        {
            if (Status == ServiceControllerStatus.Running)
            {
                throw new InvalidOperationException($"Cannot start service {name} on computer '.'.");
            }
            string folder = Path.GetDirectoryName(typeof(ServiceController).Assembly.Location);
            Process.Start(new ProcessStartInfo(Path.Combine(folder, Executable())) { UseShellExecute = false });
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow > end)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(100);
            }
        }

        private string Executable()
        {
            if (!Services.TryGetValue(name, out string executable))
            {
                throw new InvalidOperationException($"Service {name} was not found on computer '.'.");
            }
            return executable;
        }

        private IEnumerable<Process> Processes()
        {
            return RunningProcesses.Named(Executable());
        }
    }
}
