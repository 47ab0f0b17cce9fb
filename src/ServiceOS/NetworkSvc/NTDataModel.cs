/*
 * Plain data types shared by the network service: a two-part connectivity status, notification
 * payloads for adapter and Wi-Fi changes, and the enums they carry. NTHelper maps Wi-Fi connect
 * results, interface types and WMI return codes onto these enums. Only WifiNotificationData has
 * behavior beyond storage, since it defines value equality.
 */
using System;
using BrinoZo;

namespace ServiceOS.NetworkSvc
{
    public class ConnectionStatus
    {
        /// <summary>
        /// Connectivity to local device, hub, or router. Only said to be Connected if it has a valid DHCP or manual (static) IP address
        /// </summary>
        public ConnectivityState Local { get; set; }

        /// <summary>
        /// Connectivity to Internet or external Web resources (as defined by specified list of URLs
        /// </summary>
        public ConnectivityState Internet { get; set; }

        /// <summary>
        /// Both parts start as UNKNOWN until something reports a real state.
        /// </summary>
        public ConnectionStatus()
        {
            Local = ConnectivityState.UNKNOWN;
            Internet = ConnectivityState.UNKNOWN;
        }
    }

    public class StatusNotificationData
    {
        /// <summary>
        /// SSID defaults to an empty string when the caller gives none.
        /// </summary>
        public StatusNotificationData(NICType conType, NTStatusType statusType, ConnectivityState connStat, string interfaceGUID, NotificationSource source, string ssid = "")
        {
            ConnectionType = conType;
            StatusType = statusType;
            ConnectionStatus = connStat;
            SSID = ssid;
            InterfaceGuid = interfaceGUID;
            Source = source;
        }
        public NICType ConnectionType { get; set; }
        public NTStatusType StatusType { get; set; }
        public ConnectivityState ConnectionStatus { get; set; }
        public string InterfaceGuid { get; set; }
        public string SSID
        {
            get;
            private set;
        }

        public NotificationSource Source
        {
            get;
            private set;
        }

        /// <summary>
        /// Each Is property tests one state. PORTAL has no predicate, so a PORTAL status makes all
        /// five false.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return ConnectionStatus == ConnectivityState.CONNECTED;
            }
        }
        public bool IsDisonnected
        {
            get
            {
                return ConnectionStatus == ConnectivityState.DISCONNECTED;
            }
        }
        public bool IsUnknown
        {
            get
            {
                return ConnectionStatus == ConnectivityState.UNKNOWN;
            }
        }
        public bool IsConnecting
        {
            get
            {
                return ConnectionStatus == ConnectivityState.CONNECTING;
            }
        }
        public bool IsDisconnecting
        {
            get
            {
                return ConnectionStatus == ConnectivityState.DISCONNECTING;
            }
        }

        /// <summary>
        /// Source is left out of the text.
        /// </summary>
        public override string ToString()
        {
            return $"ConnectionType: {ConnectionType.ToString()}, StatusType: {StatusType.ToString()}, ConnectionStatus: {ConnectionStatus.ToString()}, InterfaceGuid: {InterfaceGuid}, SSID: {SSID}";
        }
    }

    /// <summary>
    /// Equality compares the SSID and the interface GUID ignoring case, plus the connect status.
    /// </summary>
    public class WifiNotificationData : IEquatable<WifiNotificationData>
    {
        public WifiNotificationData(WifiConnectStatus stat, string ssid, string interfaceGUID)
        {
            this.stat = stat;
            SSID = ssid;
            this.interfaceGUID = interfaceGUID;
        }
        public WifiConnectStatus stat
        {
            get;
            private set;
        }
        public string SSID
        {
            get;
            private set;
        }
        public string interfaceGUID
        {
            get;
            private set;
        }
        /// <summary>
        /// Can be set after construction and plays no part in equality, so two notifications that
        /// differ only in EOF are equal.
        /// </summary>
        public bool EOF
        {
            get;
            set;
        }

        public override bool Equals(object obj)
        {
            // Any object that is not a WifiNotificationData becomes null through the cast and
            // compares unequal.
            return Equals(obj as WifiNotificationData);
        }

        public bool Equals(WifiNotificationData other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return string.Equals(other.SSID, SSID, StringComparison.OrdinalIgnoreCase)
                && string.Equals(other.interfaceGUID, interfaceGUID, StringComparison.OrdinalIgnoreCase)
                && Equals(stat, other.stat);
        }
    }

    /// <summary>
    /// UNKNOWN comes first, so a default ConnectivityState is UNKNOWN. NTHelper.ConverToFinalState
    /// never produces PORTAL.
    /// </summary>
    public enum ConnectivityState
    {
        UNKNOWN,
        CONNECTED,
        DISCONNECTED,
        CONNECTING,
        DISCONNECTING,
        PORTAL
    }

    /// <summary>
    /// NTHelper.GetDeviceType maps Wireless80211 to WIRELESS and five Ethernet kinds to WIRED;
    /// every other interface type becomes UNKNOWN.
    /// </summary>
    public enum NICType
    {
        UNKNOWN,
        WIRED,
        WIRELESS
    }

    public enum NTStatusType
    {
        Local,
        Internet
    }

    public enum NotificationSource
    {
        Init,
        Manual,
        AutoConnect,
        Timer,
        NativeWifi,
        Exception,
        DeleteProfile,
        NTAddressChangedEvent,
        NTAvailabilityChangedEvent
    }

    /// <summary>
    /// UNKNOWN comes first: default(InternetState) means there is nothing to report.
    /// </summary>
    public enum InternetState
    {
        UNKNOWN,
        PORTAL,
        LIMITED
    }

    /// <summary>
    /// ConverToFinalState maps Connected and Connecting directly, maps ErrorProfile and
    /// Disconnected to DISCONNECTED, and maps FailedConnected to UNKNOWN.
    /// </summary>
    public enum WifiConnectStatus
    {
        Connected,
        Connecting,
        Disconnected,
        ErrorProfile,
        FailedConnected
    }

    /// <summary>
    /// TranslateWMIToNetSvcStatus sorts WMI return codes into these groups, with 0 and 1 both
    /// counting as Successful; any code it does not list, and a configuration step with no matching
    /// adapter, yields Unknown.
    /// </summary>
    public enum NICConfigStatus
    {
        Unknown,
        Successful,
        Unsupported,
        Failed,
        InvalidConfiguration
    }
}
