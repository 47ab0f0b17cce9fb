/*
 * Checks the adapter lists of the process-wide NTManager against what the machine reports: every
 * interface, the wired ones, the one connected Ethernet adapter and a single wireless adapter. It
 * then checks that the wireless adapter counts as connected only while a network joined through
 * Host.Join is associated.
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using BrinoZo;
using ServiceOS.NetworkSvc;
using Xunit;

namespace NetworkSvc.Tests
{
    [Collection(Host.Name)]
    public class AdapterTests
    {
        [Fact]
        public void TheManagerListsTheMachinesAdaptersAndTheWlanAdapter()
        {
            NTManager manager = NTManager.Instance;
            // Names are compared in order, so the manager must list its devices in the same order
            // as NetworkInterface.GetAllNetworkInterfaces.
            Assert.Equal(NetworkInterface.GetAllNetworkInterfaces().Select(n => n.Name), manager.GetDevices().Result.Select(d => d.Interface.Name));
            Assert.NotEmpty(manager.GetWiredDevices().Result);
            Assert.All(manager.GetWiredDevices().Result, d => Assert.Equal(NICType.WIRED, d.Type));
            // Only the Ethernet adapter that is up may count as connected wired; any other wired
            // adapter must be left out.
            Assert.Equal(new[] { Host.Ethernet.Name }, manager.GetAllConnectedWired().Result.Select(d => d.Interface.Name));
            NICDevice wireless = Assert.Single(manager.GetWirelessDevices().Result);
            Assert.Equal(NICType.WIRELESS, wireless.Type);
            Assert.Equal(wireless.Interface.Id, manager.GetCurrentNICDevice().Interface.Id);
        }

        [Fact]
        public void TheWlanAdapterCountsAsConnectedOnlyWhileAssociatedAndThenHasItsAddresses()
        {
            NTManager manager = NTManager.Instance;
            WifiAccessPoint ap = Host.Join("Adapter1");
            NICDevice device = Assert.Single(manager.GetAllConnectedWireless().Result);
            Assert.Equal(IPAddress.Parse("127.0.0.2"), device.IP);
            Assert.Equal(IPAddress.Parse("255.0.0.0"), device.Mask);
            Assert.Equal(IPAddress.Loopback, device.Gateway);
            Assert.Equal(new[] { "127.0.0.1" }, device.DNS);

            // After Disconnect the same query must return no device, so association decides the
            // answer rather than the adapter being present.
            ap.Disconnect();
            Assert.Empty(manager.GetAllConnectedWireless().Result);
        }
    }
}
