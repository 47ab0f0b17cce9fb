using System;
using System.Net;
using System.Threading;
using Microsoft.Win32;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetworkSvc.Tests
{
    /// <summary>
    /// The host's part, done once before the first test: the local test site with the framework's
    /// default proxy pointed at it, and the Tcpip Parameters key that every Windows host has.
    /// NTManager, ConnectivityCheck and ProxyHub are process-wide, so every test runs in this one
    /// collection, one at a time.
    /// </summary>
    public class Host
    {
        public const string Name = "Host";
        public const string TcpipParameters = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";

        public static readonly ConnectTestSite Site = new ConnectTestSite();

        public Host()
        {
            WebRequest.DefaultWebProxy = Site.Proxy;
            Registry.LocalMachine.CreateSubKey(TcpipParameters).Dispose();
        }

        /// <summary>
        /// Polls until the condition holds or the time is up, and gives the last answer.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 15)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }
    }

    [CollectionDefinition(Host.Name)]
    public class HostCollection : ICollectionFixture<Host>
    {
    }
}
