/*
 * Compares NTFacility's wired-connection queries with what System.Net.NetworkInformation reports
 * for the Ethernet adapter that is up. It also checks that disabling the adapter in WMI makes it
 * count as not connected, even while Wi-Fi is joined, and pins the text rules for MAC and IPv4
 * strings. Addresses come back as packed uint values and are turned into text with Utils before
 * they are compared.
 */
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using BrinoZo;
using ROOT.CIMV2.Win32;
using utilities;
using Xunit;

namespace NetworkSvc.Tests
{
    [Collection(Host.Name)]
    public class ConnectionInfoTests
    {
        [Fact]
        public void WiredConnectionInfoDescribesTheConnectedEthernetAdapter()
        {
            NetworkInterface ethernet = Host.Ethernet;
            IPInterfaceProperties properties = ethernet.GetIPProperties();
            // Only the first IPv4 unicast address is compared; IPv6 entries on the same adapter
            // are skipped.
            UnicastIPAddressInformation address = properties.UnicastAddresses.First(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
            Assert.True(NTFacility.isWiredAvailable());
            Assert.True(NTFacility.IsNetworkAvailable());
            Assert.True(NTFacility.isWiredConnected(ethernet.Id));

            ConnectionInfo info = NTFacility.GetWiredConnectionInfo();
            Assert.True(info.Connected);
            Assert.Equal(ethernet.Id, info.ID);
            Assert.Equal(address.Address.ToString(), Utils.ConvertUInt32ToIPv4String(info.IP));
            Assert.Equal(address.IPv4Mask.ToString(), Utils.ConvertUInt32ToIPv4String(info.Mask));
            // The last entry of the framework's gateway list is the one expected, so an adapter
            // with several gateways is compared by its final entry.
            Assert.Equal(properties.GatewayAddresses.Last().Address.ToString(), Utils.ConvertUInt32ToIPv4String(info.GateWay));
            Assert.Equal(properties.DnsAddresses.Select(a => a.ToString()), info.Dns.Select(Utils.ConvertUInt32ToIPv4String));
            string mac = Utils.ConvertUInt64ToMacString(info.Mac);
            // The framework prints the MAC without separators, so the dashes from
            // ConvertUInt64ToMacString are removed before comparing.
            Assert.Equal(ethernet.GetPhysicalAddress().ToString(), mac.Replace("-", ""));
            // The identifier is the dashed MAC followed by -1 when DHCP is on or -0 when it is
            // off, for example 00-11-22-33-44-55-1.
            Assert.Equal(mac + "-" + (info.IsDHCPEnabled ? 1 : 0), info.UniqueIdentifierID);

            NetworkAdapterConfiguration found = NTFacility.findInterface(info.Mac);
            Assert.Equal(ethernet.Description, found.Description);
            // A MAC that matches no adapter gives null rather than an exception.
            Assert.Null(NTFacility.findInterface(0x0000DEADBEEF0000));
        }

        [Fact]
        public void AWiredAdapterDisabledInWmiIsNotConnected()
        {
            Host.EnableEthernet(false);
            try
            {
                Assert.False(NTFacility.isWiredConnected(Host.Ethernet.Id));
                Assert.False(NTFacility.GetWiredConnectionInfo().Connected);
                // Joining Wi-Fi while Ethernet is off checks that the parameterless overload does
                // not count a wireless connection as wired.
                Host.Join("Wireless2");
                Assert.False(NTFacility.isWiredConnected());
            }
            finally
            {
                Host.EnableEthernet(true);
            }
            // This check runs after finally, so the re-enabled adapter must count as connected
            // again.
            Assert.True(NTFacility.isWiredConnected(Host.Ethernet.Id));
        }

        [Fact]
        public void MacAndAddressTextRules()
        {
            Assert.Equal("001122334455", NTFacility.extractMacAddress("00:11:22:33:44:55"));
            Assert.Equal("00-11-22-33-44-55", NTFacility.formatMacAddress("00:11:22:33:44:55"));
            // An empty MAC string gives null, not an empty string.
            Assert.Null(NTFacility.formatMacAddress(""));
            Assert.True(NTFacility.isVaildIPAddress("192.0.2.1"));
            // A non-numeric octet makes the address invalid, and null is refused without throwing.
            Assert.False(NTFacility.isVaildIPAddress("192.0.2.x"));
            Assert.False(NTFacility.isVaildIPAddress(null));
        }
    }
}
