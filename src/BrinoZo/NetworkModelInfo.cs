/*
 * Defines plain data types for network connections and Wi-Fi settings: a record of one adapter's
 * addressing and state, and enums for Wi-Fi security, cipher, connection outcome and passphrase
 * check result.
 */
using System;
using utilities;


namespace BrinoZo
{
    public class ConnectionInfo
    {
        public string ID;
        public uint IP;
        public uint Mask;
        public uint GateWay;
        public ulong Mac;
        public uint[] Dns;
        public string HostName;
        public string Name;
        public bool Connected;
        public bool IsDHCPEnabled;

        public string UniqueIdentifierID
        {
            get
            {
                // Joins the MAC string and the DHCP flag turned into 1 or 0, so one adapter yields
                // two different IDs depending on whether DHCP is on, e.g. "<mac>-1" with DHCP and
                // "<mac>-0" without.
                return string.Join("-", 
                    Utils.ConvertUInt64ToMacString(this.Mac),
                    Convert.ToInt16(this.IsDHCPEnabled)
                    );
            }
        }
    }

    public enum WifiSecurity
    {
        None,
        WEP,
        WPAPSK,
        WPA2PSK
    }

    public enum WifiEncryption
    {
        None,
        WEP,
        TKIP,
        AES,
        UnSupport
    }

    public enum ConnectionResultCode
    {
        SUCCESS,
        FAILED
    }

    public enum WifiSettingCheckingResultCode
    {
        Valid,
        NullOrEmptyPhrase,
        InvaidPassPhraseCharacter,
        TooShortPassPhrase,
        TooLongPassPhrase
    }
}
