// Stand-in for the classes that mgmtclassgen makes from WMI's root\CIMV2 namespace. Each wraps an
// object of the System.Management stand-in's repository, so the typed and the late-bound paths see
// the same objects.
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace ROOT.CIMV2.Win32
{
    internal static class Wmi
    {
        internal static List<T> Instances<T>(string className, System.Func<ManagementObject, T> wrap)
        {
            return new ManagementClass(className).GetInstances().Select(wrap).ToList();
        }

        /// <summary>
        /// Calls a method with its parameters given as name, value pairs and gives its ReturnValue.
        /// </summary>
        internal static uint Call(ManagementObject target, string methodName, params object[] parameters)
        {
            ManagementBaseObject inParameters = target.GetMethodParameters(methodName);
            for (int i = 0; i < parameters.Length; i += 2)
            {
                inParameters[(string)parameters[i]] = parameters[i + 1];
            }
            return (uint)target.InvokeMethod(methodName, inParameters, null)["ReturnValue"];
        }
    }

    public class NetworkAdapterConfiguration
    {
        private readonly ManagementObject _object;

        private NetworkAdapterConfiguration(ManagementObject managementObject)
        {
            _object = managementObject;
        }

        public static NetworkAdapterConfigurationCollection GetInstances()
        {
            NetworkAdapterConfigurationCollection instances = new NetworkAdapterConfigurationCollection();
            instances.AddRange(Wmi.Instances("Win32_NetworkAdapterConfiguration", o => new NetworkAdapterConfiguration(o)));
            return instances;
        }

        /// <summary>
        /// A value-type property that is null in the repository throws here when it is unboxed,
        /// unlike mgmtclassgen's classes, which give zero or false for a null value.
        /// </summary>
        public uint Index => (uint)_object["Index"];
        public string Description => (string)_object["Description"];
        public string MACAddress => (string)_object["MACAddress"];
        public bool IPEnabled => (bool)_object["IPEnabled"];
        public string[] IPAddress => (string[])_object["IPAddress"];
        public string[] IPSubnet => (string[])_object["IPSubnet"];
        public string[] DefaultIPGateway => (string[])_object["DefaultIPGateway"];
        public string[] DNSServerSearchOrder => (string[])_object["DNSServerSearchOrder"];

        public uint EnableStatic(string[] IPAddress, string[] SubnetMask)
        {
            return Wmi.Call(_object, "EnableStatic", "IPAddress", IPAddress, "SubnetMask", SubnetMask);
        }

        public uint SetGateways(string[] DefaultIPGateway, ushort[] GatewayCostMetric)
        {
            return Wmi.Call(_object, "SetGateways", "DefaultIPGateway", DefaultIPGateway, "GatewayCostMetric", GatewayCostMetric);
        }

        public uint SetDNSServerSearchOrder(string[] DNSServerSearchOrder)
        {
            return Wmi.Call(_object, "SetDNSServerSearchOrder", "DNSServerSearchOrder", DNSServerSearchOrder);
        }

        public uint EnableDHCP()
        {
            return Wmi.Call(_object, "EnableDHCP");
        }

        public uint SetWINSServer(string WINSPrimaryServer, string WINSSecondaryServer)
        {
            return Wmi.Call(_object, "SetWINSServer", "WINSPrimaryServer", WINSPrimaryServer, "WINSSecondaryServer", WINSSecondaryServer);
        }

        public class NetworkAdapterConfigurationCollection : List<NetworkAdapterConfiguration>
        {
        }
    }

    public class NetworkAdapter
    {
        private readonly ManagementObject _object;

        private NetworkAdapter(ManagementObject managementObject)
        {
            _object = managementObject;
        }

        public static List<NetworkAdapter> GetInstances()
        {
            return Wmi.Instances("Win32_NetworkAdapter", o => new NetworkAdapter(o));
        }

        public string GUID => (string)_object["GUID"];
        public string Description => (string)_object["Description"];
        public string PNPDeviceID => (string)_object["PNPDeviceID"];
        public ushort AdapterTypeId => (ushort)_object["AdapterTypeId"];
        public bool NetEnabled => (bool)_object["NetEnabled"];
        public ushort NetConnectionStatus => (ushort)_object["NetConnectionStatus"];

        public uint Enable()
        {
            return Wmi.Call(_object, "Enable");
        }

        public uint Disable()
        {
            return Wmi.Call(_object, "Disable");
        }
    }

    public class SystemDriverPNPEntity
    {
        private readonly ManagementObject _object;

        private SystemDriverPNPEntity(ManagementObject managementObject)
        {
            _object = managementObject;
        }

        public static List<SystemDriverPNPEntity> GetInstances()
        {
            return Wmi.Instances("Win32_SystemDriverPNPEntity", o => new SystemDriverPNPEntity(o));
        }

        /// <summary>
        /// The repository holds this reference as a ManagementPath and the stub casts it straight
        /// through, whereas WMI gives a reference as a path string that mgmtclassgen's class turns
        /// into a ManagementPath.
        /// </summary>
        public ManagementPath Antecedent => (ManagementPath)_object["Antecedent"];
        public ManagementPath Dependent => (ManagementPath)_object["Dependent"];
    }

    public class PNPEntity
    {
        private readonly ManagementObject _object;

        public PNPEntity(ManagementPath path)
        {
            _object = Repository.Get(path);
        }

        public string PNPDeviceID => (string)_object["PNPDeviceID"];
    }

    public class SystemDriver
    {
        private readonly ManagementObject _object;

        public SystemDriver(ManagementPath path)
        {
            _object = Repository.Get(path);
        }

        public string Description => (string)_object["Description"];
        public string Name => (string)_object["Name"];
        public string PathName => (string)_object["PathName"];
        public string ServiceType => (string)_object["ServiceType"];
        public string Status => (string)_object["Status"];
    }
}
