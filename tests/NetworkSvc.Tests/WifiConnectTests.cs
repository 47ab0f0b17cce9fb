/*
 * Connects through WifiAccessPoint to networks put in the air and checks the result and the status
 * events. The right key reports CONNECTING, then CONNECTED. A second Connect before the first
 * starts is announced once. A wrong key lets Connect return true but never connects, while a key
 * the profile refuses makes Connect return false with WrongPassword set. A hidden network with the
 * wrong cipher is retried with the other one, and Disconnect removes the network. Each test uses
 * its own SSID, so state left by earlier tests does not match.
 */
using System.Linq;
using BrinoZo;
using NativeWifi;
using ServiceOS.NetworkSvc;
using Xunit;

namespace NetworkSvc.Tests
{
    [Collection(Host.Name)]
    public class WifiConnectTests
    {
        [Fact]
        public void ConnectWithTheRightKeyReportsConnectingThenConnected()
        {
            using (Recorder recorder = new Recorder())
            {
                // Scan only adds the network, finds it in the manager's scan and sets the
                // password; it does not connect.
                WifiAccessPoint ap = Host.Scan("Home5", "right-key", "right-key");
                Assert.True(ap.Connect());
                Assert.Equal(ConnectionResultCode.SUCCESS, ap.ConnectionResult);
                Assert.True(recorder.Saw(NTStatusType.Local, ConnectivityState.CONNECTED, "Home5"));
                StatusNotificationData[] events = recorder.Events.Where(e => e.SSID == "Home5" && e.StatusType == NTStatusType.Local).ToArray();
                // The first local event for this SSID must be CONNECTING, so CONNECTED is never
                // announced before the attempt.
                Assert.Equal(ConnectivityState.CONNECTING, events.First().ConnectionStatus);
                // The SSID is looked up in lower case, so this status query must ignore case.
                Assert.Equal(ConnectivityState.CONNECTED, NTManager.Instance.GetAPConnectionStatus("home5"));
                Assert.Equal(ConnectivityState.CONNECTED, NTManager.Instance.GetConnectionState(NICType.WIRELESS, NTStatusType.Local));
            }
        }

        [Fact]
        public void ASecondConnectBeforeTheFirstStartsIsAnnouncedOnce()
        {
            using (Recorder recorder = new Recorder())
            {
                WifiAccessPoint ap = Host.Scan("Twice5", "right-key", "right-key");
                Assert.True(ap.Connect());
                // Connect returns true again when called while the first attempt is still pending.
                Assert.True(ap.Connect());
                Assert.True(recorder.Saw(NTStatusType.Local, ConnectivityState.CONNECTED, "Twice5"));
                // Only one CONNECTING event is counted for the two calls.
                Assert.Equal(1, recorder.Count(NTStatusType.Local, ConnectivityState.CONNECTING, "Twice5"));
            }
        }

        [Fact]
        public void AWrongKeyNeverConnects()
        {
            using (Recorder recorder = new Recorder())
            {
                WifiAccessPoint ap = Host.Scan("Wrong5", "right-key", "wrong-key");
                // Connect returns true even with a wrong key; the failure shows only as no
                // CONNECTED event within three seconds.
                Assert.True(ap.Connect());
                Assert.False(recorder.Saw(NTStatusType.Local, ConnectivityState.CONNECTED, "Wrong5", 3));
                Assert.DoesNotContain("Wrong5", NTManager.Instance.GetAllConnectedAPs());
                Assert.NotEqual(ConnectivityState.CONNECTED, NTManager.Instance.GetAPConnectionStatus("Wrong5"));
            }
        }

        [Fact]
        public void AKeyTheProfileRejectsIsAWrongPassword()
        {
            WifiAccessPoint ap = Host.Scan("Short5", "right-key", "short");
            // The five-character key is rejected by the profile, so Connect returns false at once
            // with WrongPassword set and a FAILED result.
            Assert.False(ap.Connect());
            Assert.True(ap.WrongPassword);
            Assert.Equal(ConnectionResultCode.FAILED, ap.ConnectionResult);

            // A WEP network with a six-character key is rejected the same way, and the autoSave
            // flag given to the constructor is kept.
            WifiAccessPoint wep = new WifiAccessPoint("Wep5", "Wep5", 50, WifiSecurity.WEP, WifiEncryption.WEP, "123456", autoSave: true);
            Assert.False(wep.Connect());
            Assert.True(wep.WrongPassword);
            Assert.True(wep.AutoSave);
        }

        [Fact]
        public void AFailedHiddenNetworkIsRetriedWithTheOtherCipher()
        {
            Air.Add(new AccessPoint { SSID = "Hidden5", Key = "hidden-key", Cipher = Wlan.Dot11CipherAlgorithm.TKIP, Hidden = true });
            using (Recorder recorder = new Recorder())
            {
                WifiAccessPoint ap = new WifiAccessPoint(new WifiNetworkMapper { SSID = "Hidden5", Password = "hidden-key", Security = WifiSecurity.WPA2PSK, IsHidden = true });
                // With WPA2PSK the mapper starts with AES, but the network uses TKIP, so only a
                // retry with the other cipher can join; afterwards Encryption reads TKIP.
                Assert.Equal(WifiEncryption.AES, ap.Encryption);
                Assert.True(ap.Connect());
                Assert.True(recorder.Saw(NTStatusType.Local, ConnectivityState.CONNECTED, "Hidden5"));
                Assert.Equal(WifiEncryption.TKIP, ap.Encryption);
                Assert.Contains("Hidden5", NTManager.Instance.GetAllConnectedAPs());
            }
        }

        [Fact]
        public void DisconnectForgetsTheNetwork()
        {
            using (Recorder recorder = new Recorder())
            {
                WifiAccessPoint ap = Host.Join("Forget6");
                Assert.True(recorder.Saw(NTStatusType.Local, ConnectivityState.CONNECTED, "Forget6"));
                ap.Disconnect();
                // The DISCONNECTED event is matched for any SSID.
                Assert.True(recorder.Saw(NTStatusType.Local, ConnectivityState.DISCONNECTED));
                Assert.Empty(NTManager.Instance.GetAllConnectedAPs());
                Assert.Equal(ConnectivityState.DISCONNECTED, NTManager.Instance.GetConnectionState(NICType.WIRELESS, NTStatusType.Local));
                // After Disconnect, both the query by adapter type and the query by SSID report
                // DISCONNECTED.
                Assert.Equal(ConnectivityState.DISCONNECTED, NTManager.Instance.GetAPConnectionStatus("Forget6"));
            }
        }
    }
}
