// Stand-in for System.ServiceProcess, which needs the Windows service manager. Each process
// running on this machine is listed as a running service named by its process name.
namespace System.ServiceProcess
{
    using System.Diagnostics;
    using System.Linq;

    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7,
    }

    public class ServiceController
    {
        public string ServiceName { get; private set; }
        public ServiceControllerStatus Status { get; private set; }

        public static ServiceController[] GetServices()
        {
            return Process.GetProcesses()
                .Select(p => new ServiceController { ServiceName = p.ProcessName, Status = ServiceControllerStatus.Running })
                .ToArray();
        }
    }
}
