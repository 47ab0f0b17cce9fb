/*
 * Checks which result code CheckSettings returns for each passphrase. A single helper builds an
 * access point with the given security, encryption and passphrase and calls CheckSettings on it.
 * Under WPA2-PSK with AES, each of the first five passphrases hits a different rule. WPA-PSK with
 * TKIP is expected to accept a one-character passphrase.
 */
using BrinoZo;
using Xunit;

namespace NetworkSvc.Tests
{
    [Collection(Host.Name)]
    public class WifiSettingsTests
    {
        private static WifiSettingCheckingResultCode Check(WifiSecurity security, WifiEncryption encryption, string password)
        {
            return new WifiAccessPoint("Net", "Net", 50, security, encryption, password).CheckSettings();
        }

        [Fact]
        public void CheckSettingsAppliesThePassphraseRulesToWpa2WithAes()
        {
            // A single space is expected to count as empty. Since it is only one character, the
            // empty check must come before the length check.
            Assert.Equal(WifiSettingCheckingResultCode.NullOrEmptyPhrase, Check(WifiSecurity.WPA2PSK, WifiEncryption.AES, " "));
            Assert.Equal(WifiSettingCheckingResultCode.InvaidPassPhraseCharacter, Check(WifiSecurity.WPA2PSK, WifiEncryption.AES, "pässword"));
            // Seven characters are expected to be too short and 64 too long, while exactly eight
            // passes.
            Assert.Equal(WifiSettingCheckingResultCode.TooShortPassPhrase, Check(WifiSecurity.WPA2PSK, WifiEncryption.AES, "1234567"));
            Assert.Equal(WifiSettingCheckingResultCode.TooLongPassPhrase, Check(WifiSecurity.WPA2PSK, WifiEncryption.AES, new string('a', 64)));
            Assert.Equal(WifiSettingCheckingResultCode.Valid, Check(WifiSecurity.WPA2PSK, WifiEncryption.AES, "12345678"));
            Assert.Equal(WifiSettingCheckingResultCode.Valid, Check(WifiSecurity.WPAPSK, WifiEncryption.TKIP, "1"));
        }
    }
}
