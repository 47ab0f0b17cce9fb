// Stand-in for System.ServiceProcess.ServiceController: the service control manager of a Windows
// host. Mono's own class throws NotImplementedException on Linux. A process-wide table of services
// holds the WLAN service "wlansvc" (played by the NativeWifi stand-in) Running; the host may stop
// and start it.
using System.Collections.Generic;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    public class ServiceController : IDisposable
    {
        private const int PollInterval = 250;

        private static readonly Dictionary<string, ServiceControllerStatus> _services =
            new Dictionary<string, ServiceControllerStatus>(StringComparer.OrdinalIgnoreCase)
            {
                { "wlansvc", ServiceControllerStatus.Running }
            };

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        public ServiceControllerStatus Status
        {
            get
            {
                lock (_services)
                {
                    if (!_services.TryGetValue(ServiceName, out ServiceControllerStatus status))
                    {
                        throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.");
                    }
                    return status;
                }
            }
        }

        public void Start()
        {
            SetStatus(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            SetStatus(ServiceControllerStatus.Stopped);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(PollInterval);
            }
        }

        /// <summary>
        /// The table holds no handle, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            _ = Status; // an unknown service throws, as it would on a host
            lock (_services)
            {
                _services[ServiceName] = status;
            }
        }
    }
}
