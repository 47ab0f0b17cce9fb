/*
 * Exercises live WMI adapter configuration through Wired, NTFacility and NICDevice. Each test that
 * changes the host's Ethernet adapter saves its configuration first. It then makes the change and
 * reads the configuration back through Wired.List by the saved Index. In finally, Restore switches
 * the adapter back to DHCP and its saved DNS list. Sharing the Host collection keeps these tests
 * from running in parallel with others that touch the same adapters. Further tests cover refused
 * settings, lookup by MAC, switching the WLAN adapter on and off, and driver information.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using BrinoZo;
using ROOT.CIMV2.Win32;
using ServiceOS.NetworkSvc;
using Xunit;

namespace NetworkSvc.Tests
{
    [Collection(Host.Name)]
    public class WiredConfigTests
    {
        /// <summary>
        /// Queried afresh on each read, so it reflects whatever state the adapter is in now. First
        /// throws if no adapter's description matches the host's Ethernet adapter.
        /// </summary>
        private static NetworkAdapterConfiguration EthernetConfiguration => Wired.List().First(c => c.Description == Host.Ethernet.Description);

        /// <summary>
        /// Tests re-read the configuration by the Index saved before a change, so they see the
        /// state the change left behind.
        /// </summary>
        private static NetworkAdapterConfiguration Configuration(uint index)
        {
            return Wired.List().First(c => c.Index == index);
        }

        /// <summary>
        /// DHCP hands back the machine's own addresses; the DNS list is put back as it was.
        /// </summary>
        internal static void Restore(NetworkAdapterConfiguration before)
        {
            Assert.True(Wired.EnableDHCP(before.Index));
            // SetDNSServer takes a set, so the saved search order is wrapped in one.
            Assert.True(Wired.SetDNSServer(new HashSet<string>(before.DNSServerSearchOrder), before.Index).Success);
            Assert.Equal(before.IPAddress, Configuration(before.Index).IPAddress);
        }

        [Fact]
        public void StaticAddressAndDnsChangeWhatTheListShowsUntilDhcpIsBack()
        {
            // Expects List to return only IP-enabled configurations.
            Assert.All(Wired.List(), c => Assert.True(c.IPEnabled));
            NetworkAdapterConfiguration before = EthernetConfiguration;
            // Changes happen inside try so that Restore runs even if an assert fails partway
            // through.
            try
            {
                Assert.True(Wired.SetStaticIP("10.1.2.3", "255.255.0.0", "10.1.0.1", before.Index).Success);
                // The blank entry is expected to be dropped, because the read-back search order
                // holds only 10.1.0.53.
                Assert.True(Wired.SetDNSServer(new HashSet<string> { "10.1.0.53", " " }, before.Index).Success);
                NetworkAdapterConfiguration after = Configuration(before.Index);
                Assert.Equal(new[] { "10.1.2.3" }, after.IPAddress);
                Assert.Equal(new[] { "255.255.0.0" }, after.IPSubnet);
                Assert.Equal(new[] { "10.1.0.1" }, after.DefaultIPGateway);
                Assert.Equal(new[] { "10.1.0.53" }, after.DNSServerSearchOrder);
            }
            finally
            {
                Restore(before);
            }
        }

        [Fact]
        public void InvalidSettingsAreRefusedWithWmisMessage()
        {
            NetworkAdapterConfiguration before = EthernetConfiguration;
            try
            {
                Assert.Equal(Wired.WMIErrMsg(70), Wired.SetStaticIP("10.1.2.300", "255.255.0.0", "10.1.0.1", before.Index).ResponseMessage);
                Assert.Equal(Wired.WMIErrMsg(66), Wired.SetStaticIP("10.1.2.3", "255.0.255.0", "10.1.0.1", before.Index).ResponseMessage);
                // A gateway that is not an address is expected to give a failed response carrying
                // this fixed message.
                WiredNWResponse gateway = Wired.SetStaticIP("10.1.2.3", "255.255.0.0", "gateway", before.Index);
                Assert.False(gateway.Success);
                Assert.Equal("Invalid gateway IP address)", gateway.ResponseMessage);
                // Five DNS servers are expected to be refused. The adapter's list must then read
                // back unchanged, so a failed call leaves no partial write.
                WiredNWResponse dns = Wired.SetDNSServer(new HashSet<string> { "10.0.0.1", "10.0.0.2", "10.0.0.3", "10.0.0.4", "10.0.0.5" }, before.Index);
                Assert.False(dns.Success);
                Assert.Equal(before.DNSServerSearchOrder, Configuration(before.Index).DNSServerSearchOrder);

                // WMIErrChk is expected to be true for code 1 and false for 70. WMIErrMsg falls
                // back to "Unknown failure" for a code it has no text for.
                Assert.True(Wired.WMIErrChk(1));
                Assert.False(Wired.WMIErrChk(70));
                Assert.Equal("Unknown failure", Wired.WMIErrMsg(12345));
            }
            finally
            {
                Restore(before);
            }
        }

        [Fact]
        public void SetDnsFindsTheAdapterByItsWmiMac()
        {
            NetworkAdapterConfiguration before = EthernetConfiguration;
            try
            {
                // The MAC is lowered before it is passed, so setDns is expected to match the
                // adapter whatever the letter case.
                NTFacility.setDns(new[] { "10.2.0.53", "10.2.0.54" }, before.MACAddress.ToLower());
                Assert.Equal(new[] { "10.2.0.53", "10.2.0.54" }, Configuration(before.Index).DNSServerSearchOrder);
            }
            finally
            {
                Restore(before);
            }
        }

        [Fact]
        public void AConfiguredDeviceChangesItsWmiConfiguration()
        {
            // Blocks on the device list with Result and picks the device whose interface id
            // matches the host's Ethernet id.
            NICDevice device = NTManager.Instance.GetWiredDevices().Result.First(d => d.Interface.Id == Host.Ethernet.Id);
            NetworkAdapterConfiguration before = EthernetConfiguration;
            try
            {
                // Configure is waited on with Wait, so any failure surfaces wrapped in
                // AggregateException, as the later asserts expect.
                device.Configure(IPAddress.Parse("10.3.0.7"), IPAddress.Parse("255.255.255.0"), IPAddress.Parse("10.3.0.1"),
                    new[] { IPAddress.Parse("10.3.0.53") }).Wait();
                NetworkAdapterConfiguration after = Configuration(before.Index);
                Assert.Equal(new[] { "10.3.0.7" }, after.IPAddress);
                Assert.Equal(new[] { "10.3.0.1" }, after.DefaultIPGateway);
                Assert.Equal(new[] { "10.3.0.53" }, after.DNSServerSearchOrder);

                Assert.Throws<AggregateException>(() => device.Configure(IPAddress.Parse("10.3.0.8"), IPAddress.Parse("255.0.255.0"), IPAddress.Parse("10.3.0.1"),
                    new[] { IPAddress.Parse("10.3.0.53") }).Wait());
                Assert.Throws<AggregateException>(() => device.Configure(IPAddress.Parse("10.3.0.9"), IPAddress.Parse("255.255.255.0"), IPAddress.Parse("10.3.0.1"), null).Wait());
            }
            finally
            {
                Restore(before);
            }
        }

        [Fact]
        public void EnableNicSwitchesTheWlanAdapterInWmi()
        {
            // Single requires exactly one wireless device on this host.
            NICDevice device = NTManager.Instance.GetWirelessDevices().Result.Single();
            // Disables first and re-enables last, so the adapter ends the test switched on.
            device.EnableNIC(false).Wait();
            Assert.False(NetworkAdapter.GetInstances().Single(a => a.GUID == device.Interface.Id).NetEnabled);
            device.EnableNIC(true).Wait();
            Assert.True(NetworkAdapter.GetInstances().Single(a => a.GUID == device.Interface.Id).NetEnabled);

            // Here a wired adapter's id is its name, which no WMI adapter's GUID can match.
            NICDevice wired = NTManager.Instance.GetWiredDevices().Result.First(d => d.Interface.Id == Host.Ethernet.Id);
            Assert.Throws<AggregateException>(() => wired.EnableNIC(false).Wait());
        }

        [Fact]
        public void TheDriverInformationNamesTheDriverOfTheDevice()
        {
            NICDevice device = NTManager.Instance.GetWiredDevices().Result.First(d => d.Interface.Id == Host.Ethernet.Id);
            // Checks for the device entry before reading driver info, so a host without one fails
            // with this message rather than at a later assert.
            Assert.True(Directory.Exists($"/sys/class/net/{Host.Ethernet.Name}/device"), "this machine tells nothing of its adapter's device");
            DriverInformation driver = device.GetDriverInfo().Result;
            Assert.False(string.IsNullOrEmpty(driver.Name));
            Assert.True(File.Exists(driver.Path));

            // A wireless device's driver info is expected to carry an empty name and a null
            // version.
            DriverInformation none = NTManager.Instance.GetWirelessDevices().Result.Single().GetDriverInfo().Result;
            Assert.Equal(string.Empty, none.Name);
            Assert.Null(none.Version);
        }
    }
}
