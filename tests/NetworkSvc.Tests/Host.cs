using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using BrinoZo;
using Microsoft.Win32;
using NativeWifi;
using ROOT.CIMV2.Win32;
using ServiceOS.NetworkSvc;
using Stubs;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("NetworkSvc.Tests.ByName", "NetworkSvc.Tests")]

namespace NetworkSvc.Tests
{
    /// <summary>
    /// The host's part, done before the first test: the local test site with the framework's
    /// default proxy pointed at it, and the Tcpip Parameters key that every Windows host has.
    /// NTManager, ConnectivityCheck and ProxyHub are process-wide, so the tests run one at a time,
    /// nearly all in one collection. What the process can see only once runs in a collection of its
    /// own, in the order of their names: the manager's start, the test of the abort (before any
    /// network is joined), and last its Dispose.
    /// </summary>
    public class Host
    {
        public const string ManagerStart = "1 the manager's start";
        public const string BeforeAbort = "2 before auto-configuration is aborted";
        public const string Name = "3 host";
        public const string AfterDispose = "4 after the manager is disposed";

        public static readonly ConnectTestSite Site = new ConnectTestSite();
        public static readonly IWebProxy DefaultProxy = Site.Proxy;

        public Host()
        {
            WebRequest.DefaultWebProxy = DefaultProxy;
            Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters").Dispose();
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

        /// <summary>
        /// Puts a WPA2-PSK network in the air and gives it from a scan, with the password a user typed.
        /// </summary>
        public static WifiAccessPoint Scan(string ssid, string key, string password)
        {
            Air.Add(new AccessPoint { SSID = ssid, Key = key });
            WifiAccessPoint ap = NTManager.Instance.GetAllAccessPoints().First(a => a.SSID == ssid);
            ap.Password = password;
            return ap;
        }

        /// <summary>
        /// Puts a WPA2-PSK network in the air and joins it through a scan, as a user would.
        /// </summary>
        public static WifiAccessPoint Join(string ssid, string key = "passphrase")
        {
            WifiAccessPoint ap = Scan(ssid, key, key);
            Assert.True(ap.Connect());
            Assert.True(WaitFor(() => NTManager.Instance.GetAllConnectedAPs().Contains(ssid)));
            return ap;
        }

        /// <summary>
        /// The machine's Ethernet adapter that is up.
        /// </summary>
        public static NetworkInterface Ethernet => NetworkInterface.GetAllNetworkInterfaces()
            .First(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet && n.OperationalStatus == OperationalStatus.Up);

        /// <summary>
        /// The host's part: with the Ethernet adapter disabled in WMI no wired network is connected.
        /// </summary>
        public static void EnableEthernet(bool enable)
        {
            NetworkAdapter adapter = NetworkAdapter.GetInstances().First(a => a.GUID == Ethernet.Id);
            Assert.Equal(0u, enable ? adapter.Enable() : adapter.Disable());
        }

        public static uint Pack(string address)
        {
            return BitConverter.ToUInt32(IPAddress.Parse(address).GetAddressBytes(), 0);
        }
    }

    [CollectionDefinition(Host.Name)]
    public class HostCollection : ICollectionFixture<Host>
    {
    }

    [CollectionDefinition(Host.ManagerStart)]
    public class ManagerStartCollection : ICollectionFixture<Host>
    {
    }

    [CollectionDefinition(Host.BeforeAbort)]
    public class BeforeAbortCollection : ICollectionFixture<Host>
    {
    }

    [CollectionDefinition(Host.AfterDispose)]
    public class AfterDisposeCollection : ICollectionFixture<Host>
    {
    }

    public class ByName : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Records the status notifications that reach a registered handler.
    /// </summary>
    public class Recorder : IDisposable
    {
        public readonly ConcurrentQueue<StatusNotificationData> Events = new ConcurrentQueue<StatusNotificationData>();

        public Recorder(bool register = true)
        {
            if (register)
            {
                NTManager.Instance.RegisterStatusNotificationEvent(Handle);
            }
        }

        public void Handle(StatusNotificationData data)
        {
            Events.Enqueue(data);
        }

        public int Count(NTStatusType type, ConnectivityState state, string ssid)
        {
            return Events.Count(e => e.ConnectionType == NICType.WIRELESS && e.StatusType == type && e.ConnectionStatus == state && (ssid == null || e.SSID == ssid));
        }

        public bool Saw(NTStatusType type, ConnectivityState state, string ssid = null, int seconds = 15)
        {
            return Host.WaitFor(() => Count(type, state, ssid) > 0, seconds);
        }

        public void Dispose()
        {
            NTManager.Instance.UnRegisterStatusNotificationEvent(Handle);
        }
    }
}
