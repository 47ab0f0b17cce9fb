/*
 * Drives NTManager.LoadNTConfig, which takes saved static IPv4 settings and saved Wi-Fi networks.
 * One test disables Ethernet and expects the saved network that is in the air to be joined.
 * Another writes a static address to the Ethernet adapter found by its MAC and reads it back
 * through WMI. The last runs in an earlier collection of its own: it starts loading a saved
 * network with a wrong key and expects a user's Connect to end that load. Host state is shared, so
 * each test turns Ethernet back on or restores the adapter in finally.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using BrinoZo;
using NativeWifi;
using ROOT.CIMV2.Win32;
using ServiceOS.NetworkSvc;
using utilities;
using Xunit;

namespace NetworkSvc.Tests
{
    [Collection(Host.Name)]
    public class AutoConfigurationTests
    {
        [Fact]
        public void LoadNTConfigJoinsTheFirstSavedNetworkInTheAirWithoutAWiredNetwork()
        {
            Air.Add(new AccessPoint { SSID = "Saved7b", Key = "saved-key" });
            // The join is checked with no wired network connected, so Ethernet is disabled first
            // and re-enabled in finally even when an assertion fails.
            Host.EnableEthernet(false);
            try
            {
                // Absent7 comes first in the list but is not in the air, so reaching Saved7b shows
                // the list is walked in order past networks that cannot be found.
                NTManager.Instance.LoadNTConfig(new List<IPV4ConfigurationMapper>(), new List<WifiNetworkMapper>
                {
                    new WifiNetworkMapper { SSID = "Absent7", Password = "absent-key", Security = WifiSecurity.WPA2PSK },
                    new WifiNetworkMapper { SSID = "Saved7b", Password = "saved-key", Security = WifiSecurity.WPA2PSK },
                });
                // LoadNTConfig returns before the join happens, so the test polls for it and only
                // then expects the load flag to be set.
                Assert.True(Host.WaitFor(() => NTManager.Instance.GetAllConnectedAPs().Contains("Saved7b")));
                Assert.True(NTManager.Instance.IsLoadWifiConfigCompleted);
            }
            finally
            {
                Host.EnableEthernet(true);
            }
        }

        [Fact]
        public void LoadNTConfigWritesTheStaticConfigurationOfTheAdapterWithThatMac()
        {
            // The adapter is found by matching its WMI description to the Ethernet interface that
            // is up, and its Index is used later to read the same row again.
            NetworkAdapterConfiguration ethernet = Wired.List().First(c => c.Description == Host.Ethernet.Description);
            IPV4ConfigurationMapper config = new IPV4ConfigurationMapper
            {
                MacAddress = Utils.ConvertMacStringToUInt64(NTFacility.formatMacAddress(ethernet.MACAddress)),
                IP = Host.Pack("10.7.0.10"),
                Mask = Host.Pack("255.255.0.0"),
                Gateway = Host.Pack("10.7.0.1"),
                DNSs = new List<uint> { Host.Pack("10.7.0.53") },
            };
            try
            {
                NTManager.Instance.LoadNTConfig(new List<IPV4ConfigurationMapper> { config }, null);
                // The test waits for the DNS list; the ?. and == true treat a row whose
                // DNSServerSearchOrder is still null as not ready. It then reads the row once more
                // to check address, mask and gateway.
                Assert.True(Host.WaitFor(() => Wired.List().First(c => c.Index == ethernet.Index).DNSServerSearchOrder?.SequenceEqual(new[] { "10.7.0.53" }) == true));
                NetworkAdapterConfiguration after = Wired.List().First(c => c.Index == ethernet.Index);
                Assert.Equal(new[] { "10.7.0.10" }, after.IPAddress);
                Assert.Equal(new[] { "255.255.0.0" }, after.IPSubnet);
                Assert.Equal(new[] { "10.7.0.1" }, after.DefaultIPGateway);
            }
            finally
            {
                // The adapter row captured before the change is handed to WiredConfigTests.Restore
                // whether or not the assertions passed.
                WiredConfigTests.Restore(ethernet);
            }
        }
    }

    /// <summary>
    /// Auto-configuration takes a wireless connection that was reported before it started as its
    /// own, so this runs before any other test joins a network.
    /// </summary>
    [Collection(Host.BeforeAbort)]
    public class AutoConfigurationAbortTests
    {
        [Fact]
        public void AUserConnectAbortsTheSavedNetworksStillLoading()
        {
            // Saved7 is given a wrong key below, so its join does not finish and is still in
            // progress when the user connects to User7.
            Air.Add(new AccessPoint { SSID = "Saved7", Key = "saved-key" });
            Air.Add(new AccessPoint { SSID = "User7", Key = "user-key" });
            Host.EnableEthernet(false);
            try
            {
                NTManager manager = NTManager.Instance;
                manager.LoadNTConfig(null, new List<WifiNetworkMapper> { new WifiNetworkMapper { SSID = "Saved7", Password = "wrong-key", Security = WifiSecurity.WPA2PSK } });
                // If the flag is already set, auto-configuration ended before this test and the
                // abort cannot be seen; the short five-second wait and the message report that
                // case.
                Assert.True(Host.WaitFor(() => !manager.IsLoadWifiConfigCompleted, 5), "auto-configuration was aborted before this test");
                Assert.True(Host.WaitFor(() => manager.GetCurrentConnectingWifi()?.SSID == "Saved7"));

                // The user's network is taken from a scan, as a user would pick it, and is given
                // its password before Connect.
                WifiAccessPoint user = manager.GetAllAccessPoints().First(a => a.SSID == "User7");
                user.Password = "user-key";
                Assert.True(user.Connect());
                // Completion is read as soon as Connect returns, so the user's connect must
                // already have ended the load by then.
                Assert.True(manager.IsLoadWifiConfigCompleted);
                Assert.True(Host.WaitFor(() => manager.GetAllConnectedAPs().Contains("User7")));
            }
            finally
            {
                Host.EnableEthernet(true);
            }
        }
    }
}
