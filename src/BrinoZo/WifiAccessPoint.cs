/*
 * Models one Wi-Fi access point whose state can be observed, and drives connecting to it through
 * the native WLAN interface. Instances are built either from scan values or from a saved network
 * mapper, which derives the cipher from the security type. Connect checks the input, replaces the
 * stored profile, then requests the connection and records the outcome in ConnectionResult and
 * ConnectionStatus. AutoReconnect retries once with the other cipher, and Disconnect deletes the
 * profile on each interface and reports the disconnected state. Setters with a backing field raise
 * PropertyChanged for listeners.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using utilities;

using ServiceOS.NetworkSvc;

namespace BrinoZo
{
    public class WifiAccessPoint : IComparable, INotifyPropertyChanged, IEquatable<WifiAccessPoint>
    {
        ///<summary>
        /// Use WifiAccessPoint(WifiNetworkMapper wifi) instead
        ///</summary>
        public WifiAccessPoint(string ssid
            , string name
            , uint strength
            , WifiSecurity security
            , WifiEncryption encry
            , string pwd = null
            , bool isHidden = false
            , bool autoSave = false
            , bool failedAutoConnect = false)
        {
            SSID = ssid;
            Name = name;
            Strength = strength;
            Security = security;
            Encryption = encry;
            Password = pwd;
            AutoSave = autoSave;
            FailedAutoConnect = failedAutoConnect;
            DisplayPassword = false;
            IsHidden = isHidden;
        }

        public WifiAccessPoint(WifiNetworkMapper wifi, bool common = true)
        {
            // AES stays in place only when Security matches none of the cases below.
            WifiEncryption encryption = WifiEncryption.AES;
            switch(wifi.Security)
            {
                case WifiSecurity.None:
                    encryption = WifiEncryption.None;
                    break;                    
                case WifiSecurity.WEP:
                    encryption = WifiEncryption.WEP;
                    break;                    
                case WifiSecurity.WPAPSK:
                    // With common set, WPA-PSK maps to TKIP and WPA2-PSK maps to AES; with common
                    // cleared the pair is swapped. AutoReconnect later flips the cipher of these
                    // two types, so either starting choice can be retried with the other.
                    encryption = (common ? WifiEncryption.TKIP : WifiEncryption.AES);
                    break;                    
                case WifiSecurity.WPA2PSK:
                    encryption = (common ? WifiEncryption.AES : WifiEncryption.TKIP);
                    break;
                default:
                    break;
            }

            SSID = Name = wifi.SSID;
            // Saved wifi will not scan the SSID strength later
            Strength = 100;
            Security = wifi.Security;
            Encryption = encryption;
            // Assigning Password raises PropertyChanged, but no handler can be attached yet during
            // construction, so nothing is notified.
            Password = wifi.Password;
            // Saved wifi will always hide its password
            DisplayPassword = false;
            AutoSave = wifi.AutoConnect;
            IsHidden = wifi.IsHidden;
        }

        public override string ToString()
        {
            return string.Format("SSID: {0}, Security: {1}, Encryption: {2}, IsHidden: {3}",
                    SSID,
                    Security,
                    Encryption,
                    IsHidden
                    );
        }

        public bool IsHidden
        {
            get;
            set;
        }

        /// <summary>
        /// Orders access points by descending strength so stronger signals sort first, e.g. 80
        /// against 40 gives 1 * -1 = -1. Any object that is not a WifiAccessPoint compares as
        /// greater.
        /// </summary>
        public int CompareTo(object obj)
        {
            if(obj is WifiAccessPoint)
            {
                return Strength.CompareTo(((WifiAccessPoint)obj).Strength) * -1;
            }
            else
            {
                return 1;
            }
        }

        public string SSID
        {
            get;
            private set;
        }

        public string Name
        {
            get;
            set;
        }

        public uint Strength
        {
            get;
            private set;
        }

        private string _pwd;
        public string Password
        {
            get
            {
                return _pwd;
            }
            set
            {
                _pwd = value;
                OnPropertyChanged("Password");
            }
        }

        public WifiSecurity Security
        {
            get;
            set;
        }

        public WifiEncryption Encryption
        {
            get;
            set;
        }

        private bool _noSelConnected;
        /// <summary>
        /// Unlike the other notifying properties, this one raises PropertyChanged only when the
        /// value actually changes.
        /// </summary>
        public bool NoSelConnected
        {
            get
            {
                return _noSelConnected;
            }
            set
            {
                if(_noSelConnected == value)
                    return;

                _noSelConnected = value;
                OnPropertyChanged("NoSelConnected");
            }
        }

        private bool _autoSave;
        public bool AutoSave
        {
            get
            {
                return _autoSave;
            }
            set
            {
                _autoSave = value;
                OnPropertyChanged("AutoSave");
            }
        }

        private bool _failedAutoConnect;
        public bool FailedAutoConnect
        {
            get
            {
                return _failedAutoConnect;
            }
            set
            {
                _failedAutoConnect = value;
                OnPropertyChanged("FailedAutoConnect");
            }
        }

        private bool _wrongPassword;
        public bool WrongPassword
        {
            get
            {
                return _wrongPassword;
            }
            set
            {
                _wrongPassword = value;
                OnPropertyChanged("WrongPassword");
            }
        }

        private bool _displayPassword;
        public bool DisplayPassword
        {
            get
            {
                return _displayPassword;
            }
            set
            {
                _displayPassword = value;
                OnPropertyChanged("DisplayPassword");
            }
        }       

        private bool _discardAutoConn;
        public bool DiscardAutoConn
        {
            get
            {
                return _discardAutoConn;
            }
            set
            {
                _discardAutoConn = value;
                OnPropertyChanged("DiscardAutoConn");
            }
        }

        private ConnectivityState _connectionStatus = ConnectivityState.DISCONNECTED;
        public ConnectivityState ConnectionStatus
        {
            get
            {
                return _connectionStatus;
            }
            set
            {
                _connectionStatus = value;
                OnPropertyChanged("ConnectionStatus");
            }
        }

        private ConnectionResultCode _connectionResult;
        public ConnectionResultCode ConnectionResult
        {
            get
            {
                return _connectionResult;
            }
            set
            {
                _connectionResult = value;
                OnPropertyChanged("ConnectionResult");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Copies the delegate into a local so a handler removed between the null check and the
        /// call cannot cause a null invocation.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if(handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public bool Equals(WifiAccessPoint other)
        {
            if(other == null)
            {
                return false;
            }

            if(ReferenceEquals(this, other))
            {
                return true;
            }
            
            // Equality is by SSID only, so two entries with the same SSID but different security
            // or password are equal. GetHashCode is by SSID to match.
            return String.Equals(other.SSID, SSID);
        }

        public override int GetHashCode()
        {
            // Keeps the hash consistent with Equals, and a null SSID hashes to 0.
            return SSID?.GetHashCode() ?? 0;
        }

        /// <summary>
        /// Checks the passphrase only for WPA2-PSK with AES; every other security and cipher pair
        /// is returned as Valid without looking at the password.
        /// </summary>
        public WifiSettingCheckingResultCode CheckSettings()
        {
            WifiSettingCheckingResultCode result = WifiSettingCheckingResultCode.Valid;
            if(Security == WifiSecurity.WPA2PSK && Encryption == WifiEncryption.AES)
            {
                // A passphrase is a sequence of between 8 and 63 ASCII-encoded characters.
                if(String.IsNullOrWhiteSpace(Password))
                {
                    // A password made only of whitespace is treated the same as an empty one.
                    return WifiSettingCheckingResultCode.NullOrEmptyPhrase;
                }
                // A pass-phrase should contain between 8 and 63 ASCII-encoded characters (after expansion, if applicable).
                foreach(char ch in Password)
                {
                    // A character check failing here returns at once, so a non-ASCII passphrase
                    // reports the character error even when its length is also out of range.
                    if(ch < 0x00 || ch > 0x7F)
                    {
                        Utils.Log.Error("[CheckWiFiSettings]A pass-phrase should be a sequence of between 8 and 63 ASCII-encoded characters.");
                        return WifiSettingCheckingResultCode.InvaidPassPhraseCharacter;
                    }
                }
                // Once every character is known to be ASCII, the byte count equals the character
                // count, e.g. "abc123" gives 6 and is too short, and 64 characters is too long; 8
                // to 63 leaves the result Valid.
                int byteCount = System.Text.Encoding.ASCII.GetByteCount(Password);
                if(byteCount < 8)
                {
                    Utils.Log.Error("[CheckWiFiSettings]A pass-phrase should be a sequence of between 8 and 63 ASCII-encoded characters.");
                    result = WifiSettingCheckingResultCode.TooShortPassPhrase;
                }
                else if(byteCount > 63)
                {
                    Utils.Log.Error("[CheckWiFiSettings]A pass-phrase should be a sequence of between 8 and 63 ASCII-encoded characters.");
                    result = WifiSettingCheckingResultCode.TooLongPassPhrase;
                }
            }
            return result;

        }

        /// <summary>
        /// Returns true once the connection request has been issued, not once the link is up:
        /// ConnectionStatus is left at CONNECTING. Every failure path sets ConnectionResult to
        /// FAILED before returning false. isConfig marks a call made while saved configuration is
        /// being applied.
        /// </summary>
        public bool Connect(bool isConfig = false)
        {
            if(String.IsNullOrWhiteSpace(SSID))
            {
                Utils.Log.Error("The SSID cannot be null or pure whitespaces!!");
                ConnectionResult = ConnectionResultCode.FAILED;
                return false;
            }

            // Only the first interface that can scan is used for the profile and the connection.
            NativeWifi.WlanClient.WlanInterface wirelessInterface = NTManager.Instance.GetFirstScanableWirelessInterface();
            if(wirelessInterface == null)
            {
                Utils.Log.Error("Can NOT find scanable wireless network interface!!");
                ConnectionResult = ConnectionResultCode.FAILED;
                return false;
            }

            // Try to delete the existing profile which would refuse connection.
            NTManager.Instance.TrytoDeleteWifiProfile(wirelessInterface);

            // The profile is generated from this object's current Security, Encryption and
            // Password, so changing any of them (as AutoReconnect does) changes the profile sent
            // on the next call.
            string profileXml = NTManager.Instance.GenerateWiFiProfile(this);
            try
            {
                // WrongPassword is cleared only after the profile is accepted, so a stale flag
                // from an earlier attempt does not survive a successful set.
                wirelessInterface.SetProfile(NativeWifi.Wlan.WlanProfileFlags.AllUser, profileXml, true);
                WrongPassword = false;
            }
            catch(Exception ex)
            {
                NativeWifi.Wlan.WlanException we = ex as NativeWifi.Wlan.WlanException;
                if(we != null)
                {
                    var reason = we.ReasonCode;
                    // Only these four reason codes, all about key or passphrase length and
                    // characters, are reported as a wrong password; any other WLAN failure leaves
                    // WrongPassword false.
                    WrongPassword
                        = ((reason == NativeWifi.Wlan.WlanReasonCode.MSMSEC_PROFILE_PSK_LENGTH)
                            || (reason == NativeWifi.Wlan.WlanReasonCode.MSMSEC_PROFILE_PASSPHRASE_CHAR)
                            || (reason == NativeWifi.Wlan.WlanReasonCode.MSMSEC_PROFILE_KEY_LENGTH)
                            || (reason == NativeWifi.Wlan.WlanReasonCode.MSMSEC_PROFILE_KEY_UNMAPPED_CHAR)
                            );
                    Utils.Log.Error(String.Format("Failed to set wifi profile, reason code is : {0} - '{1}'", reason, we.Message ?? String.Empty));
                }
                else
                {
                    var winException = ex as System.ComponentModel.Win32Exception;
                    if(winException != null)
                    {
                        Utils.Log.Error(String.Format("Failed to set wifi profile due to WIN32 error: {0}", winException.NativeErrorCode));
                    }
                    else
                    {
                        Utils.Log.Error(String.Format("Failed to set wifi profile due to exception: {0}", ex));
                    }
                }

                // A local wireless check is triggered on both failure paths so connectivity state
                // is refreshed after an exception.
                ConnectivityCheck.Instance.WirelessLocalCheck(NotificationSource.Exception);
                ConnectionResult = ConnectionResultCode.FAILED;
                return false;
            }
            
            try
            {
                // Hidden wifi will fail to connect without this.
                if(IsHidden)
                {
                    WirelessHelper.UpdateHiddenAP(this);
                }
                wirelessInterface.Connect(NativeWifi.Wlan.WlanConnectionMode.Profile, NativeWifi.Wlan.Dot11BssType.Any, SSID, IsHidden);
                // The current connecting access point is registered only after the native connect
                // call returns without throwing.
                NTManager.Instance.SetCurrentConnectingWifi(this);
                ConnectionStatus = ConnectivityState.CONNECTING;
            }
            catch(Exception)
            {
                ConnectivityCheck.Instance.WirelessLocalCheck(NotificationSource.Exception);
                string logAp = Utils.Log.ObfuscateAPname(SSID);
                Utils.Log.Error(String.Format("Failed to connect wifi, ssid: {0}", logAp));
                ConnectionResult = ConnectionResultCode.FAILED;
                return false;
            }
            
            // Connecting on a user's request stops any automatic network configuration in
            // progress; calls that are part of configuration leave it running.
            if(!isConfig)
            {
                NTManager.Instance.AbortAutoNTConfig();
            }
            ConnectionResult = ConnectionResultCode.SUCCESS;
            return true;
        }

        /// <summary>
        /// Retries once with the other cipher for WPA-PSK and WPA2-PSK. For example, WPA2-PSK with
        /// AES switches to TKIP and reconnects, while a later call that finds TKIP already in place
        /// gives up. When connecting while saved Wi-Fi configuration is still loading, the call
        /// counts as part of configuration, so automatic configuration is not aborted.
        /// </summary>
        internal bool AutoReconnect()
        {
            switch(Security)
            {
                case WifiSecurity.WPAPSK:
                    if(this.Encryption == WifiEncryption.TKIP)
                    {
                        Encryption = WifiEncryption.AES;
                        return Connect(!NTManager.Instance.IsLoadWifiConfigCompleted);
                    }
                    else
                    {
                        // Clean the Hidden Access Point Refence for connection.
                        WirelessHelper.RemoveHiddenAP(SSID);
                        // Giving up also drops the hidden access point entry that Connect may have
                        // registered.
                        return false;
                    }
                case WifiSecurity.WPA2PSK:
                    if(this.Encryption == WifiEncryption.AES)
                    {
                        Encryption = WifiEncryption.TKIP;
                        return Connect(!NTManager.Instance.IsLoadWifiConfigCompleted);
                    }
                    else
                    {
                        // Clean the Hidden Access Point Refence for connection.
                        WirelessHelper.RemoveHiddenAP(SSID);
                        return false;
                    }
                default:
                    // Clean the Hidden Access Point Refence for connection.
                    WirelessHelper.RemoveHiddenAP(SSID);
                    // Open and WEP networks have no alternate cipher to try, so they fail at once.
                    return false;
            }
        }

        /// <summary>
        /// Removes this SSID's profile from each wireless interface rather than just the one used
        /// by Connect; a failure on one interface is logged and the loop moves on to the rest.
        /// </summary>
        public void Disconnect()
        {
            foreach(NativeWifi.WlanClient.WlanInterface wirelessInterface in NTManager.Instance.WirelessInterfaces)
            {
                try
                {
                    WirelessHelper.DeleteProfile(wirelessInterface, SSID);
                }
                catch(Exception)
                {
                    Utils.Log.Error("Failed to get connected Wifi information.");
                }
            }

            // A single-entry map reports just this SSID as DISCONNECTED to the connectivity
            // checker.
            Dictionary<string, ConnectivityState> states = new Dictionary<string, ConnectivityState>();
            states[SSID] = ConnectivityState.DISCONNECTED;
            ConnectivityCheck.Instance.UpdateAPConnectionState(states, false);
        }        
    }
}
