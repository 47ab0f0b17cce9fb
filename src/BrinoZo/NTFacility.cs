using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Management;
using System.Net.NetworkInformation;
using utilities;

using sys = global::System;
using Microsoft.Win32;
using ROOT.CIMV2.Win32;
using System.Net;
using ServiceOS.NetworkSvc;
using System.Net.Sockets;

namespace BrinoZo
{
   public class NTFacility
    {
        private static char COLON = ':';

        private static char MAC_SEPERATOR = '-';

        private const string TorritixWebSite = "https://www.vendor.example";

        private const string MicrosoftWebSite = "https://www.microsoft.com";

        private const string NTSRVName = "wlansvc";
        /// <summary>
        /// determine network service is available or not
        /// </summary>
        /// <returns>true for available false for unavailable</returns>
        public static bool isNTServcieAvailable()
        {
            bool retValue = false;

            using (ServiceController NTService = new ServiceController(NTSRVName))
            try
            {
               // Only the Running state counts as available. Any failure to query the service,
               // such as the service not being installed, is logged and reported as unavailable.
               retValue = NTService.Status.Equals(ServiceControllerStatus.Running);
            }
            catch(Exception ex)
            {
                Utils.Log.Error("Exception when retrieving network service status: "+ex.Message);
            }

            return retValue;
        }

        /// <summary>
        /// Wait for network service if it is not started
        /// </summary>
        /// <param name="timeout"> Timeout in 100's of nanoseconds. So, 1 ms = 10000 ticks.</param>
        /// <returns>Status of the service</returns>
        public static bool waitForNTService(int timeout = 200000000)
        {
            bool retValue = false;
            using (ServiceController NTService = new ServiceController(NTSRVName))
            try
            {
                // WaitForStatus throws when the timeout expires. That is caught below, so a
                // timeout returns false instead of propagating.
                NTService.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(timeout));
                // The status is checked again with a fresh controller instead of trusting that the
                // wait succeeded.
                return isNTServcieAvailable();
            }
            catch (Exception ex)
            {
                Utils.Log.Error("Exception when retrieving network service status: " + ex.Message);
            }

            return retValue;
        }

        /// <summary>
        /// Determine the network connectivity state
        /// </summary>
        /// <returns></returns>
        public static bool IsNetworkAvailable()
        {
            return IsNetworkAvailable(0);
        }

        public static string GetWLANCardInfo()
        {
            // Only wireless interfaces that pass the availability filter are listed, joined by
            // commas. The result is empty when none qualify.
            var niList = NetworkInterface.GetAllNetworkInterfaces().Where(o => o.NetworkInterfaceType == NetworkInterfaceType.Wireless80211);

            if ((niList == null) || (!niList.Any()))
            {
                return string.Empty;
            }

            List<string> wlanList = new List<string>();

            foreach (NetworkInterface ni in niList)
            {
                if (IsNetworkAvailable(ni, 0))
                {
                    wlanList.Add(ni.Description);
                }
            }

            return string.Join(",", wlanList);
        }

        /// <summary>
        /// The quick system-wide check runs first, so the per-interface scan is skipped when the
        /// system reports no network at all.
        /// </summary>
        private static bool IsNetworkAvailable(long minimumSpeed)
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return false;
            }

            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (IsNetworkAvailable(ni, minimumSpeed))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// An interface is rejected if it is down, loopback or tunnel, slower than minimumSpeed,
        /// has "virtual" in its name or description, or is the loopback adapter. A minimumSpeed of
        /// 0 accepts any speed.
        /// </summary>
        internal static bool IsNetworkAvailable(NetworkInterface ni, long minimumSpeed)
        {
            if (ni == null)
            {
                return false;
            }

            if ((ni.OperationalStatus != OperationalStatus.Up) ||
                (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) ||
                (ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel))
            {
                return false;
            }

            if (ni.Speed < minimumSpeed)
            {
                return false;
            }

            // Both the description and the name are searched, without regard to case.
            if ((ni.Description.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) >= 0) ||
                (ni.Name.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return false;
            }

            if (ni.Description.Equals("Microsoft Loopback Adapter", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Get TorritixDetectCaptiveWebSite 
        /// </summary>
        /// <returns></returns>
        public static string GetTorritixDetectCaptiveURL()
        {
            return HttpHelper.GetTorritixDetectCaptiveURL();
        }


        /// <summary>
        /// determine internet connection availability through the connectivity test page.
        /// </summary>
        /// <param name="ip"> optional local address to bind the request to</param>
        /// <param name="logStack"> optional list that collects log messages</param>
        /// <returns> true for pingable</returns>
        public static bool canAccessInternet(IPAddress ip =null, List<string> logStack=null)
        {
            InternetState detail = InternetState.UNKNOWN;
            // The detailed state is only logged here. Callers that need it use the overload with
            // an out parameter.
            if (!isWebSiteAvailable(out detail, ip))
            {
                logStack?.Add("Website is not available, internet state is: " + detail.ToString());
                return false;
            }
            return true;
        }
        /// <summary>
        /// determine internet connection availability through the connectivity test page, and report the internet state.
        /// </summary>
        /// <param name="internetState"> internet state, e.g. captive portal or proxy authentication</param>
        /// <param name="ip"> optional local address to bind the request to</param>
        /// <param name="logStack"> optional list that collects log messages</param>
        /// <returns> true for pingable</returns>
        public static bool canAccessInternet(out InternetState internetState, IPAddress ip = null, List<string> logStack = null)
        {
            if (!isWebSiteAvailable(out internetState, ip))
            {
                logStack?.Add("Website is not available, internet state is: " + internetState.ToString());
                return false;
            }
            return true;
        }

        private static bool isWebSiteAvailable(out InternetState internetState, IPAddress ip) 
        {
            return HttpHelper.ConnectTest(out internetState, ip);
        }

        /// <summary>
        /// Convert 12-HEX mac address to 6-HEX mac address without seperator other than #COLON
        /// </summary>
        /// <param name="mac">12-HEX mac address in string</param>
        /// <returns></returns>
        /// 
        public static string extractMacAddress(string mac)
        {
            if (string.IsNullOrEmpty(mac))
            {
                return null;
            }
            var newMac = string.Empty;
            // All colons are removed. Other separators such as '-' are left in place.
            var chunks = mac.Split(COLON);
            foreach (string chunk in chunks)
            {
                newMac += chunk;
            }
            return newMac;
        }
        /// <summary>
        /// Replace the #COLON separators of a mac address with #MAC_SEPERATOR
        /// </summary>
        /// <param name="mac">mac address in string</param>
        /// <returns></returns>
        public static string formatMacAddress(string mac)
        {
            if (string.IsNullOrEmpty(mac))
            {
                return null;
            }
            // Only colons are replaced. A MAC that is already dash-separated or has no separators
            // comes back unchanged.
            return mac.Replace(COLON, MAC_SEPERATOR);
        }

        public static void setDns(string[] Dns, string interfaceMac)
        {
            // A null MAC or a null DNS list makes no change. An empty array is passed through to
            // WMI as given.
            if ((interfaceMac == null) || (Dns == null))
            {
                return;
            }
            ManagementBaseObject newDNS = null;
            using (ManagementClass objMC = new ManagementClass("Win32_NetworkAdapterConfiguration"))
            using (ManagementObjectCollection objMOC = objMC.GetInstances())
            foreach (ManagementObject objMO in objMOC)
            using (objMO)
            {
                string newMac = (string)objMO["MACAddress"];
                // The MAC is compared case-insensitively against the WMI MACAddress string, so
                // interfaceMac must use the same separator format. Every matching configuration is
                // updated.
                if ((newMac != null) &&
                    (string.Compare(newMac, interfaceMac, true) == 0))
                {
                    newDNS = objMO.GetMethodParameters("SetDNSServerSearchOrder");
                    newDNS["DNSServerSearchOrder"] = Dns;
                    objMO.InvokeMethod("SetDNSServerSearchOrder", newDNS, null);
                }
            }
        }

        public static string getHostName()
        {
            return Dns.GetHostName();
        }

        public static bool setHostName(string hostname)
        {
            // A whitespace-only name is rejected. The registry is not touched in that case.
            if ((string.IsNullOrEmpty(hostname))||
                (string.IsNullOrWhiteSpace(hostname)))
            {
                return false;
            }
            string tcpParameterPath = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";
            bool retstate = false;
            try
            {
                using (RegistryKey tcpPara = Registry.LocalMachine.OpenSubKey(tcpParameterPath, true))
                {
                    if (tcpPara != null)
                    {
                        // Both values are written together, so the active and pending host names
                        // agree. This requires write access to HKLM, and any failure returns
                        // false.
                        tcpPara.SetValue("Hostname", hostname);
                        tcpPara.SetValue("NV Hostname", hostname);
                        retstate = true;
                    }
                    else
                    {
                        retstate = false;
                    }
                }
            }
            catch (Exception)
            {
                retstate = false;
            }
            return retstate;
        }

        public static ConnectionInfo GetWiredConnectionInfo()
        {
            ConnectionInfo returnval = new ConnectionInfo();
            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            if (networkInterfaces != null)
            {
                foreach(NetworkInterface nw_iface in networkInterfaces)
                {
                    if ((nw_iface.NetworkInterfaceType == NetworkInterfaceType.Ethernet) || 
                        (nw_iface.NetworkInterfaceType == NetworkInterfaceType.Ethernet3Megabit) ||
                        (nw_iface.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx) ||
                        (nw_iface.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT) ||
                        (nw_iface.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet) )
                    {
                        // Being Ethernet-typed and listed is not enough. The adapter must also
                        // pass the WMI connection check for its GUID. Only the first qualifying
                        // adapter is returned.
                        if (NTFacility.isWiredConnected(nw_iface.Id))
                        {
                            returnval = _extractInterfaceInfo(nw_iface);
                            returnval.Connected = true;
                            break;
                        }
                    }
                }
            }
            return returnval;
        }

        /* Expose methond to get active wireless connection's info
         * @return ConnectionInfo : a struct containing all relavent info (empty object if no connection)
         */
        /// <summary>
        /// Expose method to get active wireless connection's info, with operational status and speed are valid
        /// </summary>
        /// <returns>A struct containing all relevant information.(empty if no connection)</returns>
        public static ConnectionInfo GetWirelessConnectionInfo()
        {
            ConnectionInfo returnval = new ConnectionInfo();
            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            if (networkInterfaces != null)
            {
                foreach (NetworkInterface nw_iface in networkInterfaces)
                {
                    // A wireless adapter must be up and report a non-zero speed. The first one
                    // found is used. With none, an empty ConnectionInfo is returned, with
                    // Connected left at its default.
                    if ((nw_iface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) && 
                        (nw_iface.OperationalStatus == OperationalStatus.Up) && 
                        (nw_iface.Speed > 0))
                    {
                        returnval = _extractInterfaceInfo(nw_iface);
                        returnval.Connected = true;
                        break;
                    }
                }
            }
            return returnval;
        }

        public static NetworkAdapterConfiguration findInterface(ulong macAddr)
        {
            NetworkAdapterConfiguration returnval = null;
            foreach (NetworkAdapterConfiguration nw in Wired.List())
            {
                // The WMI MAC is first reformatted to dash-separated form and then converted, so
                // it can be compared with the numeric MAC from ConnectionInfo. The first match
                // wins, and null is returned when nothing matches.
                if (Utils.ConvertMacStringToUInt64(NTFacility.formatMacAddress(nw.MACAddress)) == macAddr)
                {
                    returnval = nw;
                    break;
                }
            }
            return returnval;
        }

        public static bool isWirelessAvailable()
        {
            var niList = NetworkInterface.GetAllNetworkInterfaces().Where(o => o.NetworkInterfaceType == NetworkInterfaceType.Wireless80211);

            if ((niList != null) && (niList.Count() > 0))
            {
                return true;
            }

            return false;
        }

        public static bool isWiredAvailable()
        {
            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            if (networkInterfaces != null)
            {
                foreach (NetworkInterface nw_iface in networkInterfaces)
                {
                    if ((nw_iface.NetworkInterfaceType == NetworkInterfaceType.Ethernet) ||
                        (nw_iface.NetworkInterfaceType == NetworkInterfaceType.Ethernet3Megabit) ||
                        (nw_iface.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx) ||
                        (nw_iface.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT) ||
                        (nw_iface.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet))
                    {
                        // A wired adapter qualifies only if it is up, has non-zero speed and
                        // passes the general availability filter. This is a local check and does
                        // not use the WMI test in isWiredConnected.
                        if ((nw_iface.OperationalStatus == OperationalStatus.Up) && 
                            (nw_iface.Speed > 0) &&
                            IsNetworkAvailable(nw_iface, 0))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Check if an active and up wired connection is available or not
        /// </summary>
        /// <param name="guid">Specify guid if you want to find out if this interface is connected up</param>
        /// <returns>True for an active adapter</returns>
        public static bool isWiredConnected(string guid = null)
        {
            // An interface counts as connected only when AdapterTypeId is 0, NetEnabled is true
            // and NetConnectionStatus is 2. Wi-Fi adapters report AdapterTypeId 0 too, so a null
            // or blank guid matches any adapter of a wired interface, and the answer is true if
            // any of them qualifies.
            var wiredIds = string.IsNullOrWhiteSpace(guid) ? NetworkInterface.GetAllNetworkInterfaces().Where(o => NTHelper.GetDeviceType(o.NetworkInterfaceType) == NICType.WIRED).Select(o => o.Id).ToList() : null;
            foreach(var wiredConnection in ROOT.CIMV2.Win32.NetworkAdapter.GetInstances())
            {
                if ((string.IsNullOrWhiteSpace(guid) && wiredIds.Contains(wiredConnection.GUID)) || (wiredConnection.GUID == guid ))
                {
                    if ((wiredConnection.AdapterTypeId == 0) && (wiredConnection.NetEnabled == true) && (wiredConnection.NetConnectionStatus == 2))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /*  Expose method to get wireless network interface connection's info
         *  @param Guid interfaceGuid : network interface's GUID
         *  @return ConnectionInfo : a struct containing all relavent info (null if no wireless interface matches the GUID)
         */
        public static ConnectionInfo getInterfaceInfo(Guid interfaceGuid)
        {
            ConnectionInfo connInfo = null;            
            foreach (var nwInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                switch (nwInterface.NetworkInterfaceType)
                {
                    case NetworkInterfaceType.Wireless80211:
                        // Guid.Parse throws if an interface Id is not in GUID form. Only wireless
                        // interfaces are parsed.
                        if (Guid.Parse(nwInterface.Id).Equals(interfaceGuid))
                        {
                            connInfo = _extractInterfaceInfo(nwInterface);
                        }
                        break;
                }
                // The scan stops at the first wireless interface whose GUID matches. Null is
                // returned when none match.
                if (connInfo != null)
                {
                    break;
                }
            }
            return connInfo;
        }

        /* Expose method to get network interface connection's MAC Address
        *  @param Guid intfcGuid : network interface's GUID
        *  @return String : MAC Address of the GUID matches on a wireless connection type, null otherwise.
        */
        public static string idendifyMacAddress(Guid intfcGuid)
        {
            foreach (var nwInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                switch (nwInterface.NetworkInterfaceType)
                {
                    case NetworkInterfaceType.Wireless80211:
                        if (Guid.Parse(nwInterface.Id).Equals(intfcGuid))
                        {
                            // PhysicalAddress.ToString gives 12 hex digits without separators.
                            // These are turned into a colon-separated form.
                            return NTFacility._formatMac(nwInterface.GetPhysicalAddress().ToString());
                        }
                        break;
                }
            }
            return null;
        }

        public static bool isVaildIPAddress(string ip)
        {
            if (string.IsNullOrEmpty(ip))
            {
                return false;
            }

            IPAddress vaildIpAddress;

            if (!IPAddress.TryParse(ip, out vaildIpAddress))
            {
                return false;
            }
            return true;
        }

        // interface's info 
        // INTERNAL METHODS
        private static ConnectionInfo _extractInterfaceInfo(NetworkInterface nw_iface)
        {
            ConnectionInfo returnval = new ConnectionInfo();
            try
            {
                //retrieve whether initialized with the DHCP server or a static IP address.
                IPInterfaceProperties prop = nw_iface.GetIPProperties();
                IPv4InterfaceProperties ipv4Prop = prop.GetIPv4Properties();
                List<uint> dnsSrv = new List<uint>();
                // Only IPv4 servers fit the packed form; IPv6 servers are skipped.
                foreach (var dNs in prop.DnsAddresses.Where(o => o.AddressFamily == AddressFamily.InterNetwork))
                {
                    dnsSrv.Add((uint)BitConverter.ToInt32(dNs.GetAddressBytes(), 0));
                }
                uint ip = 0;
                uint mask = 0;
                uint gateway = 0;
                ulong macAddr = 0;

                // Only the last IPv4 unicast address found is kept. An interface with several IPv4
                // addresses reports the last one in enumeration order, with the mask that belongs
                // to it.
                foreach (UnicastIPAddressInformation uniCast in prop.UnicastAddresses)
                {
                    if (uniCast.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ip = (uint)BitConverter.ToInt32(uniCast.Address.GetAddressBytes(), 0);
                        mask = (uint)BitConverter.ToInt32(uniCast.IPv4Mask.GetAddressBytes(), 0);
                    }
                }
                // The address is copied reversed into the low six bytes of an eight-byte buffer,
                // and the top two bytes stay zero, so the ulong holds the MAC as a 48-bit number.
                // For example, 00-11-22-33-44-55 becomes 0x0000001122334455 on a little-endian
                // machine. On a big-endian machine nothing is copied, and the result is 0.
                byte[] macByte = new byte[8];
                byte[] addrByte = new byte[6];
                if (BitConverter.IsLittleEndian)
                {
                    nw_iface.GetPhysicalAddress().GetAddressBytes().CopyTo(addrByte, 0);
                    Array.Reverse(addrByte);
                }
                addrByte.CopyTo(macByte, 0);
                macAddr = BitConverter.ToUInt64(macByte, 0);
                // Only the last IPv4 gateway listed is kept, and it is packed like the IP. An
                // interface with no IPv4 gateway leaves it at 0.
                foreach (GatewayIPAddressInformation gate in prop.GatewayAddresses.Where(o => o.Address.AddressFamily == AddressFamily.InterNetwork))
                {
                    gateway = (uint)BitConverter.ToInt32(gate.Address.GetAddressBytes(), 0);
                }
                returnval.ID = nw_iface.Id;
                returnval.IP = ip;
                returnval.Mask = mask;
                returnval.Mac = macAddr;
                returnval.GateWay = gateway;
                returnval.HostName = Dns.GetHostName();
                returnval.Name = nw_iface.Name;
                if (dnsSrv.Count() >= 0)
                {
                    returnval.Dns = dnsSrv.ToArray();
                }
                else
                {
                    returnval.Dns = null;
                }
                returnval.IsDHCPEnabled = ipv4Prop.IsDhcpEnabled;
            }
            catch(Exception t)
            {
                returnval.Connected = false;
                Utils.Log.Error("Exception raise up when extracting network interface: " + t.Message);
            }

            return returnval;
        }

        /* Insert colon separators into a 12-HEX mac address
         * @param String mac : 12-HEX mac address without separators
         * @return String : mac address separated by colons
         */
        private static string _formatMac(string mac)
        {
            if (string.IsNullOrEmpty(mac))
            {
                return null;
            }
            // Each insert moves the later characters along by one, so each new colon lands three
            // characters after the previous one. For 001122334455 the insert positions are 2, 5,
            // 8, 11 and 14, which gives 00:11:22:33:44:55. This assumes exactly 12 hex characters.
            for (int i = 1; i < 6; i++)
            {
                mac = mac.Insert(3 * i - 1, ":");
            }
            return mac;
        }
    }
}
