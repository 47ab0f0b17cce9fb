/*
 * Puts networks with different signal quality and security in the air and checks the manager's
 * scan. The scan lists them strongest first, leaves out the hidden one and names the security and
 * encryption of each network. AvailableAPs must agree with the scan, with a custom access point
 * placed first. The joined network must be the only connected one and be flagged CONNECTED.
 */
using System.Collections.Generic;
using System.Linq;
using BrinoZo;
using NativeWifi;
using Xunit;

namespace NetworkSvc.Tests
{
    [Collection(Host.Name)]
    public class WifiScanTests
    {
        [Fact]
        public void TheScanListsVisibleNetworksStrongestFirstWithTheirSecurity()
        {
            Air.Add(new AccessPoint { SSID = "ScanWeak", Auth = Wlan.Dot11AuthAlgorithm.WPA_PSK, Cipher = Wlan.Dot11CipherAlgorithm.TKIP, SignalQuality = 21 });
            Air.Add(new AccessPoint { SSID = "ScanStrong", SignalQuality = 91 });
            Air.Add(new AccessPoint { SSID = "ScanWep", Auth = Wlan.Dot11AuthAlgorithm.IEEE80211_Open, Cipher = Wlan.Dot11CipherAlgorithm.WEP, SignalQuality = 61 });
            Air.Add(new AccessPoint { SSID = "ScanOpen", Auth = Wlan.Dot11AuthAlgorithm.IEEE80211_Open, Cipher = Wlan.Dot11CipherAlgorithm.None, SignalQuality = 41 });
            // The hidden network has the highest signal but must not appear in the scan.
            Air.Add(new AccessPoint { SSID = "ScanHidden", SignalQuality = 99, Hidden = true });

            List<WifiAccessPoint> aps = NTManager.Instance.GetAllAccessPoints().Where(a => a.SSID.StartsWith("Scan")).ToList();
            Assert.Equal(new[] { "ScanStrong", "ScanWep", "ScanOpen", "ScanWeak" }, aps.Select(a => a.SSID));
            // A network added without Auth or Cipher shows as WPA2PSK/AES, WPA_PSK with TKIP shows
            // as WPAPSK/TKIP, and an open network shows None for both.
            Assert.Equal(new[] { "WPA2PSK/AES", "WEP/WEP", "None/None", "WPAPSK/TKIP" }, aps.Select(a => a.Security + "/" + a.Encryption));
            Assert.Equal(aps.Select(a => a.SSID), NTManager.Instance.AvailableAPs.Where(a => a.SSID.StartsWith("Scan")).Select(a => a.SSID));

            NTManager.Instance.AddCustomAP(new WifiAccessPoint("ScanCustom", "ScanCustom", 100, WifiSecurity.None, WifiEncryption.None));
            // The custom access point, given signal 100, comes first in AvailableAPs.
            Assert.Equal("ScanCustom", NTManager.Instance.AvailableAPs.First().SSID);
        }

        [Fact]
        public void TheConnectedNetworkIsNamedAndFlagged()
        {
            Host.Join("ScanJoined");
            // Only the network joined last may be listed, so earlier joins must no longer count as
            // connected.
            Assert.Equal(new[] { "ScanJoined" }, NTManager.Instance.GetAllConnectedAPs());
            WifiAccessPoint connected = NTManager.Instance.GetFirstConnectedAP();
            Assert.Equal("ScanJoined", connected.SSID);
            Assert.Equal(ServiceOS.NetworkSvc.ConnectivityState.CONNECTED, connected.ConnectionStatus);
        }
    }
}
