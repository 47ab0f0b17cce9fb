// Stand-in for the NativeWifi wrapper of Windows' WLAN API (the WLAN service, wlansvc) and for the
// radio and the air around it. Written from the library's calls: one simulated adapter that scans,
// stores profiles and joins the access points that the host (a test or the example) puts in Air.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace NativeWifi
{
    /// <summary>
    /// An access point in the simulated air. Key is the passphrase or WEP key; null for an open network.
    /// </summary>
    public class AccessPoint
    {
        public string SSID;
        public Wlan.Dot11AuthAlgorithm Auth = Wlan.Dot11AuthAlgorithm.RSNA_PSK;
        public Wlan.Dot11CipherAlgorithm Cipher = Wlan.Dot11CipherAlgorithm.CCMP;
        public string Key;
        public uint SignalQuality = 50;
        public bool Hidden;
    }

    /// <summary>
    /// The air the simulated radio hears: the host's part.
    /// </summary>
    public static class Air
    {
        private static readonly List<AccessPoint> _accessPoints = new List<AccessPoint>();

        public static void Add(AccessPoint ap)
        {
            lock (_accessPoints)
            {
                _accessPoints.Add(ap);
            }
        }

        internal static AccessPoint[] AccessPoints
        {
            get
            {
                lock (_accessPoints)
                {
                    return _accessPoints.ToArray();
                }
            }
        }
    }

    public static class Wlan
    {
        public enum WlanInterfaceState
        {
            NotReady = 0,
            Connected = 1,
            AdHocNetworkFormed = 2,
            Disconnecting = 3,
            Disconnected = 4,
            Associating = 5,
            Discovering = 6,
            Authenticating = 7
        }

        [Flags]
        public enum WlanGetAvailableNetworkFlags
        {
            IncludeAllAdhocProfiles = 0x1,
            IncludeAllManualHiddenProfiles = 0x2
        }

        [Flags]
        public enum WlanAvailableNetworkFlags
        {
            Connected = 0x1,
            HasProfile = 0x2
        }

        public enum Dot11AuthAlgorithm
        {
            IEEE80211_Open = 1,
            IEEE80211_SharedKey = 2,
            WPA = 3,
            WPA_PSK = 4,
            WPA_None = 5,
            RSNA = 6,
            RSNA_PSK = 7
        }

        public enum Dot11CipherAlgorithm
        {
            None = 0x00,
            WEP40 = 0x01,
            TKIP = 0x02,
            CCMP = 0x04,
            WEP104 = 0x05,
            WEP = 0x101
        }

        public enum Dot11BssType
        {
            Infrastructure = 1,
            Independent = 2,
            Any = 3
        }

        public enum WlanConnectionMode
        {
            Profile = 0,
            TemporaryProfile,
            DiscoverySecure,
            DiscoveryUnsecure,
            Auto,
            Invalid
        }

        [Flags]
        public enum WlanProfileFlags
        {
            AllUser = 0,
            GroupPolicy = 1,
            User = 2
        }

        public enum WlanReasonCode
        {
            Success = 0,
            MSMSEC_PROFILE_KEY_LENGTH = 0x30003,
            MSMSEC_PROFILE_PSK_LENGTH = 0x30004,
            MSMSEC_PROFILE_KEY_UNMAPPED_CHAR = 0x3001D,
            MSMSEC_PROFILE_PASSPHRASE_CHAR = 0x3001F
        }

        public enum WlanNotificationSource
        {
            None = 0,
            ACM = 0x08,
            MSM = 0x10
        }

        public enum WlanNotificationCodeAcm
        {
            ConnectionStart = 9,
            ConnectionComplete = 10,
            ConnectionAttemptFail = 11,
            Disconnected = 21
        }

        public enum WlanNotificationCodeMsm
        {
            Connected = 4,
            Disconnected = 9
        }

        public struct Dot11Ssid
        {
            public uint SSIDLength;
            public byte[] SSID;
        }

        public struct WlanAvailableNetwork
        {
            public string profileName;
            public Dot11Ssid dot11Ssid;
            public uint wlanSignalQuality;
            public Dot11AuthAlgorithm dot11DefaultAuthAlgorithm;
            public Dot11CipherAlgorithm dot11DefaultCipherAlgorithm;
            public WlanAvailableNetworkFlags flags;
        }

        public struct WlanAssociationAttributes
        {
            public Dot11Ssid dot11Ssid;
        }

        public struct WlanConnectionAttributes
        {
            public WlanInterfaceState isState;
            public string profileName;
            public WlanAssociationAttributes wlanAssociationAttributes;
        }

        public struct WlanNotificationData
        {
            public WlanNotificationSource notificationSource;
            public int notificationCode;
            public Guid interfaceGuid;
        }

        public struct WlanConnectionNotificationData
        {
            public WlanConnectionMode wlanConnectionMode;
            public string profileName;
            public Dot11Ssid dot11Ssid;
        }

        public class WlanException : Exception
        {
            public WlanException(WlanReasonCode reasonCode) : base("WLAN reason code " + reasonCode)
            {
                ReasonCode = reasonCode;
            }

            public WlanReasonCode ReasonCode { get; }
        }

        internal static Dot11Ssid ToSsid(string ssid)
        {
            byte[] name = Encoding.UTF8.GetBytes(ssid);
            byte[] buffer = new byte[32];
            Array.Copy(name, buffer, name.Length);
            return new Dot11Ssid { SSIDLength = (uint)name.Length, SSID = buffer };
        }
    }

    public class WlanClient
    {
        internal static readonly WlanInterface[] Adapters = { new WlanInterface(1) };

        public WlanInterface[] Interfaces
        {
            get { return Adapters; }
        }

        public class WlanInterface
        {
            /// <summary>
            /// Time between a Connect call and its first notification, and the time the radio takes
            /// after ConnectionStart to authenticate and associate.
            /// </summary>
            private const int ConnectDelay = 300;
            private const int ErrorNotFound = 1168;
            private const int ErrorInvalidState = 5023;

            private class Profile
            {
                public string Name;
                public string SSID;
                public string Authentication;
                public string Encryption;
                public string Key;
            }

            public delegate void WlanConnectionNotificationEventHandler(Wlan.WlanNotificationData notifyData, Wlan.WlanConnectionNotificationData connNotifyData);

            public event WlanConnectionNotificationEventHandler WlanConnectionNotification;

            private readonly object _sync = new object();
            private readonly Dictionary<string, Profile> _profiles = new Dictionary<string, Profile>();
            private Wlan.WlanInterfaceState _state = Wlan.WlanInterfaceState.Disconnected;
            private AccessPoint _associated;
            private Profile _associatedProfile;
            private int _attempt;
            private Task _work = Task.CompletedTask;

            internal WlanInterface(int number)
            {
                InterfaceGuid = Guid.NewGuid();
                InterfaceDescription = "Simulated Wireless Network Adapter #" + number;
                NetworkInterface = new AdapterInterface(this, number);
            }

            public Guid InterfaceGuid { get; }

            public string InterfaceDescription { get; }

            public NetworkInterface NetworkInterface { get; }

            public Wlan.WlanInterfaceState InterfaceState
            {
                get { lock (_sync) return _state; }
            }

            internal bool IsAssociated
            {
                get { lock (_sync) return _associated != null; }
            }

            public Wlan.WlanConnectionAttributes CurrentConnection
            {
                get
                {
                    lock (_sync)
                    {
                        if (_associated == null)
                        {
                            throw new Win32Exception(ErrorInvalidState);
                        }
                        return new Wlan.WlanConnectionAttributes
                        {
                            isState = _state,
                            profileName = _associatedProfile.Name,
                            wlanAssociationAttributes = new Wlan.WlanAssociationAttributes { dot11Ssid = Wlan.ToSsid(_associated.SSID) }
                        };
                    }
                }
            }

            /// <summary>
            /// The simulated radio always hears the whole air, so a scan has nothing to refresh.
            /// </summary>
            public void Scan()
            {
            }

            /// <summary>
            /// The flags argument is ignored, whereas the wrapper passes it on to
            /// WlanGetAvailableNetworkList; every access point in the air is listed once, hidden
            /// ones with an empty SSID.
            /// </summary>
            public Wlan.WlanAvailableNetwork[] GetAvailableNetworkList(Wlan.WlanGetAvailableNetworkFlags flags)
            {
                lock (_sync)
                {
                    return Air.AccessPoints.Select(ap =>
                    {
                        Profile profile = _profiles.Values.FirstOrDefault(p => p.SSID == ap.SSID);
                        Wlan.WlanAvailableNetworkFlags networkFlags = 0;
                        if (ap == _associated)
                        {
                            networkFlags |= Wlan.WlanAvailableNetworkFlags.Connected;
                        }
                        if (profile != null)
                        {
                            networkFlags |= Wlan.WlanAvailableNetworkFlags.HasProfile;
                        }
                        return new Wlan.WlanAvailableNetwork
                        {
                            profileName = profile?.Name ?? string.Empty,
                            dot11Ssid = Wlan.ToSsid(ap.Hidden ? string.Empty : ap.SSID),
                            wlanSignalQuality = ap.SignalQuality,
                            dot11DefaultAuthAlgorithm = ap.Auth,
                            dot11DefaultCipherAlgorithm = ap.Cipher,
                            flags = networkFlags
                        };
                    }).ToArray();
                }
            }

            /// <summary>
            /// The flags and overwrite arguments are ignored, and a profile of the same name is
            /// always replaced; the WLAN service instead fails with ERROR_ALREADY_EXISTS when
            /// overwrite is false and the profile exists.
            /// </summary>
            public Wlan.WlanReasonCode SetProfile(Wlan.WlanProfileFlags flags, string profileXml, bool overwrite)
            {
                XNamespace ns = "http://www.microsoft.com/networking/WLAN/profile/v1";
                XElement root = XDocument.Parse(profileXml).Root;
                XElement security = root.Element(ns + "MSM").Element(ns + "security");
                XElement authEncryption = security.Element(ns + "authEncryption");
                XElement sharedKey = security.Element(ns + "sharedKey");
                Profile profile = new Profile
                {
                    Name = (string)root.Element(ns + "name"),
                    SSID = (string)root.Element(ns + "SSIDConfig").Element(ns + "SSID").Element(ns + "name"),
                    Authentication = (string)authEncryption.Element(ns + "authentication"),
                    Encryption = (string)authEncryption.Element(ns + "encryption"),
                    Key = (string)sharedKey?.Element(ns + "keyMaterial")
                };
                if (sharedKey != null)
                {
                    Wlan.WlanReasonCode reason = (string)sharedKey.Element(ns + "keyType") == "networkKey"
                        ? CheckNetworkKey(profile.Key)
                        : CheckPassPhrase(profile.Key);
                    if (reason != Wlan.WlanReasonCode.Success)
                    {
                        throw new Wlan.WlanException(reason);
                    }
                }
                lock (_sync)
                {
                    _profiles[profile.Name] = profile;
                }
                return Wlan.WlanReasonCode.Success;
            }

            public void DeleteProfile(string profileName)
            {
                lock (_sync)
                {
                    if (!_profiles.TryGetValue(profileName, out Profile profile))
                    {
                        throw new Win32Exception(ErrorNotFound);
                    }
                    _profiles.Remove(profileName);
                    if (profile != _associatedProfile)
                    {
                        return;
                    }
                    _associated = null;
                    _associatedProfile = null;
                    _state = Wlan.WlanInterfaceState.Disconnected;
                }
                Background(() =>
                {
                    Raise(Wlan.WlanNotificationSource.ACM, (int)Wlan.WlanNotificationCodeAcm.Disconnected, profileName);
                    Raise(Wlan.WlanNotificationSource.MSM, (int)Wlan.WlanNotificationCodeMsm.Disconnected, profileName);
                });
            }

            /// <summary>
            /// The connectionMode and bssType arguments are ignored, and profile is always looked
            /// up as a stored profile's name; with a temporary profile the WLAN service takes
            /// profile XML in that place instead.
            /// </summary>
            public void Connect(Wlan.WlanConnectionMode connectionMode, Wlan.Dot11BssType bssType, string profile, bool hidden)
            {
                Profile target;
                int attempt;
                lock (_sync)
                {
                    if (!_profiles.TryGetValue(profile, out target))
                    {
                        throw new Win32Exception(ErrorNotFound);
                    }
                    _associated = null;
                    _associatedProfile = null;
                    _state = Wlan.WlanInterfaceState.Associating;
                    attempt = ++_attempt;
                }
                // Only ConnectionStart, then MSM Connected or ACM ConnectionAttemptFail, then
                // ConnectionComplete are raised; the WLAN service also sends intermediate MSM
                // notifications, such as associating and authenticating, in between.
                Background(() =>
                {
                    Thread.Sleep(ConnectDelay);
                    Raise(Wlan.WlanNotificationSource.ACM, (int)Wlan.WlanNotificationCodeAcm.ConnectionStart, target.Name);
                    Thread.Sleep(ConnectDelay);
                    AccessPoint ap = Air.AccessPoints.FirstOrDefault(a => a.SSID == target.SSID && (hidden || !a.Hidden) && Accepts(a, target));
                    lock (_sync)
                    {
                        if (attempt != _attempt)
                        {
                            return;
                        }
                        _associated = ap;
                        _associatedProfile = ap == null ? null : target;
                        _state = ap == null ? Wlan.WlanInterfaceState.Disconnected : Wlan.WlanInterfaceState.Connected;
                    }
                    if (ap != null)
                    {
                        Raise(Wlan.WlanNotificationSource.MSM, (int)Wlan.WlanNotificationCodeMsm.Connected, target.Name);
                    }
                    else
                    {
                        Raise(Wlan.WlanNotificationSource.ACM, (int)Wlan.WlanNotificationCodeAcm.ConnectionAttemptFail, target.Name);
                    }
                    Raise(Wlan.WlanNotificationSource.ACM, (int)Wlan.WlanNotificationCodeAcm.ConnectionComplete, target.Name);
                });
            }

            /// <summary>
            /// Background work runs one item at a time, in the order it was asked for, as on the WLAN
            /// service's one thread.
            /// </summary>
            private void Background(Action work)
            {
                lock (_sync)
                {
                    _work = _work.ContinueWith(_ => work(), TaskScheduler.Default);
                }
            }

            private void Raise(Wlan.WlanNotificationSource source, int code, string profileName)
            {
                // The dot11Ssid is left empty and the mode is always Profile here, while the
                // service's connection notifications carry the network's SSID and the mode
                // actually used.
                WlanConnectionNotification?.Invoke(
                    new Wlan.WlanNotificationData { notificationSource = source, notificationCode = code, interfaceGuid = InterfaceGuid },
                    new Wlan.WlanConnectionNotificationData { wlanConnectionMode = Wlan.WlanConnectionMode.Profile, profileName = profileName });
            }

            /// <summary>
            /// An access point lets a profile in when authentication, cipher and key all match.
            /// </summary>
            private static bool Accepts(AccessPoint ap, Profile profile)
            {
                return string.Equals(AuthenticationName(ap.Auth), profile.Authentication, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(EncryptionName(ap.Cipher), profile.Encryption, StringComparison.OrdinalIgnoreCase)
                    && (ap.Key ?? string.Empty) == (profile.Key ?? string.Empty);
            }

            private static string AuthenticationName(Wlan.Dot11AuthAlgorithm auth)
            {
                switch (auth)
                {
                    case Wlan.Dot11AuthAlgorithm.IEEE80211_Open: return "open";
                    case Wlan.Dot11AuthAlgorithm.IEEE80211_SharedKey: return "shared";
                    case Wlan.Dot11AuthAlgorithm.WPA: return "WPA";
                    case Wlan.Dot11AuthAlgorithm.WPA_PSK: return "WPAPSK";
                    case Wlan.Dot11AuthAlgorithm.RSNA: return "WPA2";
                    case Wlan.Dot11AuthAlgorithm.RSNA_PSK: return "WPA2PSK";
                    default: return auth.ToString();
                }
            }

            private static string EncryptionName(Wlan.Dot11CipherAlgorithm cipher)
            {
                switch (cipher)
                {
                    case Wlan.Dot11CipherAlgorithm.None: return "none";
                    case Wlan.Dot11CipherAlgorithm.WEP:
                    case Wlan.Dot11CipherAlgorithm.WEP40:
                    case Wlan.Dot11CipherAlgorithm.WEP104: return "WEP";
                    case Wlan.Dot11CipherAlgorithm.TKIP: return "TKIP";
                    default: return "AES";
                }
            }

            /// <summary>
            /// A passphrase is 8 to 63 printable ASCII characters.
            /// </summary>
            private static Wlan.WlanReasonCode CheckPassPhrase(string key)
            {
                key = key ?? string.Empty;
                if (key.Any(c => c < 0x20 || c > 0x7E))
                {
                    return Wlan.WlanReasonCode.MSMSEC_PROFILE_PASSPHRASE_CHAR;
                }
                return key.Length < 8 || key.Length > 63 ? Wlan.WlanReasonCode.MSMSEC_PROFILE_PSK_LENGTH : Wlan.WlanReasonCode.Success;
            }

            /// <summary>
            /// A WEP key is 5 or 13 ASCII characters, or 10 or 26 hex digits.
            /// </summary>
            private static Wlan.WlanReasonCode CheckNetworkKey(string key)
            {
                key = key ?? string.Empty;
                switch (key.Length)
                {
                    case 5:
                    case 13:
                        return key.Any(c => c < 0x20 || c > 0x7E) ? Wlan.WlanReasonCode.MSMSEC_PROFILE_KEY_UNMAPPED_CHAR : Wlan.WlanReasonCode.Success;
                    case 10:
                    case 26:
                        return key.All(Uri.IsHexDigit) ? Wlan.WlanReasonCode.Success : Wlan.WlanReasonCode.MSMSEC_PROFILE_KEY_UNMAPPED_CHAR;
                    default:
                        return Wlan.WlanReasonCode.MSMSEC_PROFILE_KEY_LENGTH;
                }
            }
        }

        /// <summary>
        /// The adapter as the operating system lists it. While associated it is up, with an address on
        /// loopback, so whatever binds to it stays on this machine.
        /// </summary>
        private class AdapterInterface : NetworkInterface
        {
            private readonly WlanInterface _wlan;
            private readonly int _number;

            public AdapterInterface(WlanInterface wlan, int number)
            {
                _wlan = wlan;
                _number = number;
            }

            public override string Id => _wlan.InterfaceGuid.ToString("B").ToUpperInvariant();
            public override string Name => "Wi-Fi " + _number;
            public override string Description => _wlan.InterfaceDescription;
            public override NetworkInterfaceType NetworkInterfaceType => NetworkInterfaceType.Wireless80211;
            public override OperationalStatus OperationalStatus => _wlan.IsAssociated ? OperationalStatus.Up : OperationalStatus.Down;
            public override long Speed => _wlan.IsAssociated ? 144000000 : 0;
            public override bool IsReceiveOnly => false;
            public override bool SupportsMulticast => true;
            public override bool Supports(NetworkInterfaceComponent networkInterfaceComponent) => networkInterfaceComponent == NetworkInterfaceComponent.IPv4;
            public override PhysicalAddress GetPhysicalAddress() => new PhysicalAddress(new byte[] { 0x02, 0x00, 0x57, 0x4C, 0x00, (byte)_number });
            public override IPInterfaceProperties GetIPProperties() => new AdapterProperties(_wlan.IsAssociated, _number);
        }

        private class AdapterProperties : IPInterfaceProperties
        {
            private readonly bool _up;
            private readonly int _number;

            public AdapterProperties(bool up, int number)
            {
                _up = up;
                _number = number;
            }

            private static IPAddress Gateway => IPAddress.Loopback;

            public override UnicastIPAddressInformationCollection UnicastAddresses =>
                new Unicasts(_up ? new[] { new Unicast(new IPAddress(new byte[] { 127, 0, 0, (byte)(1 + _number) })) } : new Unicast[0]);
            public override GatewayIPAddressInformationCollection GatewayAddresses => new Gateways(_up ? new[] { new GatewayInfo(Gateway) } : new GatewayInfo[0]);
            public override IPAddressCollection DnsAddresses => new Addresses(_up ? new[] { Gateway } : new IPAddress[0]);
            public override IPv4InterfaceProperties GetIPv4Properties() => new IPv4Properties(_number);
            public override IPv6InterfaceProperties GetIPv6Properties() => null;
            public override IPAddressInformationCollection AnycastAddresses => null;
            public override IPAddressCollection DhcpServerAddresses => null;
            public override string DnsSuffix => string.Empty;
            public override bool IsDnsEnabled => false;
            public override bool IsDynamicDnsEnabled => false;
            public override MulticastIPAddressInformationCollection MulticastAddresses => null;
            public override IPAddressCollection WinsServersAddresses => null;
        }

        private class Unicast : UnicastIPAddressInformation
        {
            public Unicast(IPAddress address)
            {
                Address = address;
            }

            public override IPAddress Address { get; }
            public override IPAddress IPv4Mask => new IPAddress(new byte[] { 255, 0, 0, 0 });
            public override SuffixOrigin SuffixOrigin => SuffixOrigin.OriginDhcp;
            public override PrefixOrigin PrefixOrigin => PrefixOrigin.Dhcp;
            public override DuplicateAddressDetectionState DuplicateAddressDetectionState => DuplicateAddressDetectionState.Preferred;
            public override long AddressPreferredLifetime => uint.MaxValue;
            public override long AddressValidLifetime => uint.MaxValue;
            public override long DhcpLeaseLifetime => uint.MaxValue;
            public override bool IsDnsEligible => true;
            public override bool IsTransient => false;
        }

        private class GatewayInfo : GatewayIPAddressInformation
        {
            public GatewayInfo(IPAddress address)
            {
                Address = address;
            }

            public override IPAddress Address { get; }
        }

        private class IPv4Properties : IPv4InterfaceProperties
        {
            private readonly int _number;

            public IPv4Properties(int number)
            {
                _number = number;
            }

            public override int Index => 100 + _number;
            public override bool IsAutomaticPrivateAddressingActive => false;
            public override bool IsAutomaticPrivateAddressingEnabled => false;
            public override bool IsDhcpEnabled => true;
            public override bool IsForwardingEnabled => false;
            public override int Mtu => 1500;
            public override bool UsesWins => false;
        }

        private class Unicasts : UnicastIPAddressInformationCollection
        {
            private readonly List<UnicastIPAddressInformation> _items;

            public Unicasts(IEnumerable<UnicastIPAddressInformation> items)
            {
                _items = items.ToList();
            }

            public override int Count => _items.Count;
            public override UnicastIPAddressInformation this[int index] => _items[index];
            public override IEnumerator<UnicastIPAddressInformation> GetEnumerator() => _items.GetEnumerator();
        }

        private class Gateways : GatewayIPAddressInformationCollection
        {
            private readonly List<GatewayIPAddressInformation> _items;

            public Gateways(IEnumerable<GatewayIPAddressInformation> items)
            {
                _items = items.ToList();
            }

            public override int Count => _items.Count;
            public override GatewayIPAddressInformation this[int index] => _items[index];
            public override IEnumerator<GatewayIPAddressInformation> GetEnumerator() => _items.GetEnumerator();
        }

        private class Addresses : IPAddressCollection
        {
            private readonly List<IPAddress> _items;

            public Addresses(IEnumerable<IPAddress> items)
            {
                _items = items.ToList();
            }

            public override int Count => _items.Count;
            public override IPAddress this[int index] => _items[index];
            public override IEnumerator<IPAddress> GetEnumerator() => _items.GetEnumerator();
        }
    }
}
