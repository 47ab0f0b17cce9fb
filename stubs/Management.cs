// Stand-in for System.Management (WMI): Mono's own assembly throws NotImplementedException on Linux.
// One repository per process, filled on first use from this machine's network interfaces and the
// NativeWifi stand-in's adapters. Methods change the repository as WMI would and return WMI's codes;
// they never change the machine.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace System.Management
{
    /// <summary>
    /// WMI's classes, objects and collections hold COM objects; the stand-in's hold none, so
    /// Dispose has nothing to release.
    /// </summary>
    public class ManagementBaseObject : IDisposable
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// An unknown property name throws KeyNotFoundException from the dictionary here, and
        /// setting any name adds it; WMI throws ManagementException for a property the class does
        /// not define.
        /// </summary>
        public object this[string propertyName]
        {
            get { return _properties[propertyName]; }
            set { _properties[propertyName] = value; }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string className, string key)
        {
            ClassName = className;
            Path = new ManagementPath($@"\\.\root\cimv2:{className}.{key}");
        }

        internal string ClassName { get; }

        internal ManagementPath Path { get; }

        /// <summary>
        /// The machine's interface that the object describes.
        /// </summary>
        internal NetworkInterface Interface { get; set; }

        /// <summary>
        /// Returns an empty object for any method name, unlike WMI, which returns one holding the
        /// method's declared in-parameters and throws ManagementException for a method the class
        /// lacks.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        /// <summary>
        /// The options argument is ignored, and the result holds only ReturnValue, with none of the
        /// method's out-parameters that WMI would return.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            ManagementBaseObject result = new ManagementBaseObject();
            result["ReturnValue"] = Repository.Invoke(this, methodName, inParameters);
            return result;
        }
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class ManagementClass : IDisposable
    {
        private readonly string _className;

        public ManagementClass(string path)
        {
            // The path is kept as a bare class name, so a namespace-qualified path such as
            // root\cimv2:Win32_NetworkAdapter matches no object here, while WMI resolves it.
            _className = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            ManagementObjectCollection instances = new ManagementObjectCollection();
            instances.AddRange(Repository.Instances(_className));
            return instances;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; set; }

        public override string ToString()
        {
            return Path;
        }
    }

    internal static class Repository
    {
        private const uint Done = 0, InvalidMask = 66, InvalidIP = 70, InvalidGateway = 71, NoWinsServer = 75;
        private const ushort Disconnected = 0, Connected = 2, MediaDisconnected = 7;

        private static readonly object _sync = new object();
        private static List<ManagementObject> _objects;

        internal static List<ManagementObject> Instances(string className)
        {
            lock (_sync)
            {
                List<ManagementObject> instances = Objects.Where(o => o.ClassName == className).ToList();
                // An enabled adapter's connection status is its interface's, as it is now.
                foreach (ManagementObject adapter in instances.Where(o => o.ClassName == "Win32_NetworkAdapter" && (bool)o["NetEnabled"]))
                {
                    adapter["NetConnectionStatus"] = adapter.Interface.OperationalStatus == OperationalStatus.Up ? Connected : MediaDisconnected;
                }
                return instances;
            }
        }

        internal static ManagementObject Get(ManagementPath path)
        {
            lock (_sync)
            {
                return Objects.FirstOrDefault(o => o.Path.Path == path.Path) ?? throw new ArgumentException("Not found: " + path);
            }
        }

        internal static uint Invoke(ManagementObject target, string methodName, ManagementBaseObject args)
        {
            lock (_sync)
            {
                switch (methodName)
                {
                    case "EnableStatic":
                        string[] addresses = (string[])args["IPAddress"], masks = (string[])args["SubnetMask"];
                        if (addresses == null || addresses.Length == 0 || !addresses.All(IsUnicast))
                        {
                            return InvalidIP;
                        }
                        if (masks == null || masks.Length != addresses.Length || !masks.All(IsMask))
                        {
                            return InvalidMask;
                        }
                        target["IPAddress"] = addresses;
                        target["IPSubnet"] = masks;
                        target["DHCPEnabled"] = false;
                        return Done;
                    case "SetGateways":
                        string[] gateways = (string[])args["DefaultIPGateway"];
                        if (gateways != null && !gateways.All(IsUnicast))
                        {
                            return InvalidGateway;
                        }
                        target["DefaultIPGateway"] = gateways;
                        return Done;
                    case "SetDNSServerSearchOrder":
                        string[] servers = (string[])args["DNSServerSearchOrder"];
                        if (servers != null && !servers.All(IsUnicast))
                        {
                            return InvalidIP;
                        }
                        target["DNSServerSearchOrder"] = servers;
                        return Done;
                    case "EnableDHCP":
                        // The lease hands out what the machine itself has.
                        SetAddresses(target, target.Interface.GetIPProperties());
                        target["DHCPEnabled"] = true;
                        return Done;
                    case "SetWINSServer":
                        string primary = (string)args["WINSPrimaryServer"], secondary = (string)args["WINSSecondaryServer"];
                        if (string.IsNullOrEmpty(primary) && string.IsNullOrEmpty(secondary))
                        {
                            return NoWinsServer;
                        }
                        target["WINSPrimaryServer"] = primary;
                        target["WINSSecondaryServer"] = secondary;
                        return Done;
                    case "Enable":
                        target["NetEnabled"] = true;
                        return Done;
                    case "Disable":
                        target["NetEnabled"] = false;
                        target["NetConnectionStatus"] = Disconnected;
                        return Done;
                    default:
                        // An unknown method throws NotSupportedException here, where WMI throws
                        // ManagementException.
                        throw new NotSupportedException("Method not found: " + methodName);
                }
            }
        }

        private static List<ManagementObject> Objects
        {
            get
            {
                if (_objects == null)
                {
                    _objects = new List<ManagementObject>();
                    uint index = 0;
                    IEnumerable<NetworkInterface> interfaces = NetworkInterface.GetAllNetworkInterfaces()
                        .Where(ni => ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        .Concat(NativeWifi.WlanClient.Adapters.Select(a => a.NetworkInterface));
                    foreach (NetworkInterface ni in interfaces)
                    {
                        Add(ni, ++index);
                    }
                }
                return _objects;
            }
        }

        private static void Add(NetworkInterface ni, uint index)
        {
            IPInterfaceProperties properties = ni.GetIPProperties();
            byte[] mac = ni.GetPhysicalAddress().GetAddressBytes();
            ManagementObject configuration = new ManagementObject("Win32_NetworkAdapterConfiguration", $"Index={index}") { Interface = ni };
            configuration["Index"] = index;
            configuration["Description"] = ni.Description;
            configuration["SettingID"] = ni.Id;
            configuration["MACAddress"] = mac.Length == 0 ? null : BitConverter.ToString(mac).Replace('-', ':');
            SetAddresses(configuration, properties);
            configuration["IPEnabled"] = configuration["IPAddress"] != null;
            configuration["DNSServerSearchOrder"] = Text(properties.DnsAddresses.Where(IsIPv4));
            configuration["DHCPEnabled"] = properties.GetIPv4Properties()?.IsDhcpEnabled ?? false;
            configuration["WINSPrimaryServer"] = null;
            configuration["WINSSecondaryServer"] = null;
            _objects.Add(configuration);

            // What the machine tells of the device behind the interface, where it tells any.
            string device = $"/sys/class/net/{ni.Name}/device";
            Dictionary<string, string> uevent = File.Exists(device + "/uevent")
                ? File.ReadAllLines(device + "/uevent").Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1])
                : new Dictionary<string, string>();
            uevent.TryGetValue("MODALIAS", out string pnpDeviceId);
            uevent.TryGetValue("DRIVER", out string driver);

            ManagementObject adapter = new ManagementObject("Win32_NetworkAdapter", $"DeviceID=\"{index}\"") { Interface = ni };
            adapter["GUID"] = ni.Id;
            adapter["Description"] = ni.Description;
            adapter["PNPDeviceID"] = pnpDeviceId;
            // Windows reports Wi-Fi adapters as Ethernet 802.3 (0) as well.
            adapter["AdapterTypeId"] = (ushort)0;
            adapter["NetEnabled"] = true;
            _objects.Add(adapter);

            if (pnpDeviceId == null || driver == null)
            {
                return;
            }
            ManagementObject entity = new ManagementObject("Win32_PnPEntity", $"DeviceID=\"{pnpDeviceId}\"");
            entity["PNPDeviceID"] = pnpDeviceId;
            _objects.Add(entity);
            ManagementObject systemDriver = _objects.FirstOrDefault(o => o.ClassName == "Win32_SystemDriver" && (string)o["Name"] == driver);
            if (systemDriver == null)
            {
                systemDriver = new ManagementObject("Win32_SystemDriver", $"Name=\"{driver}\"");
                systemDriver["Name"] = driver;
                systemDriver["Description"] = driver;
                systemDriver["PathName"] = device + "/driver/uevent";
                systemDriver["ServiceType"] = "Kernel Driver";
                systemDriver["Status"] = "OK";
                _objects.Add(systemDriver);
            }
            ManagementObject link = new ManagementObject("Win32_SystemDriverPNPEntity", $"Antecedent=\"{pnpDeviceId}\"");
            link["Antecedent"] = entity.Path;
            link["Dependent"] = systemDriver.Path;
            _objects.Add(link);
        }

        private static void SetAddresses(ManagementObject configuration, IPInterfaceProperties properties)
        {
            List<UnicastIPAddressInformation> unicasts = properties.UnicastAddresses.Where(u => IsIPv4(u.Address)).ToList();
            configuration["IPAddress"] = Text(unicasts.Select(u => u.Address));
            configuration["IPSubnet"] = Text(unicasts.Select(u => u.IPv4Mask));
            configuration["DefaultIPGateway"] = Text(properties.GatewayAddresses.Select(g => g.Address).Where(IsIPv4));
        }

        /// <summary>
        /// WMI gives null rather than an empty array.
        /// </summary>
        private static string[] Text(IEnumerable<IPAddress> addresses)
        {
            string[] text = addresses.Select(a => a.ToString()).ToArray();
            return text.Length == 0 ? null : text;
        }

        private static bool IsIPv4(IPAddress address)
        {
            return address.AddressFamily == AddressFamily.InterNetwork;
        }

        private static bool IsUnicast(string text)
        {
            return text != null && text.Split('.').Length == 4 && IPAddress.TryParse(text, out IPAddress address) && IsIPv4(address)
                && address.GetAddressBytes()[0] != 0 && address.GetAddressBytes()[0] < 224;
        }

        private static bool IsMask(string text)
        {
            if (text == null || text.Split('.').Length != 4 || !IPAddress.TryParse(text, out IPAddress address))
            {
                return false;
            }
            byte[] bytes = address.GetAddressBytes();
            uint mask = (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
            uint hostBits = ~mask;
            return mask != 0 && (hostBits & (hostBits + 1)) == 0;
        }
    }
}
