/*
 * Reads and changes Windows network settings through the WMI NetworkAdapterConfiguration class and
 * the registry. MOAdapter classifies a WMI adapter configuration as wired or wireless by matching
 * its MAC address against the .NET NetworkInterface list. Each Wired setter walks all
 * configurations and keeps those with IPEnabled set. When an index is given, it keeps only the
 * configuration whose Index matches, then calls the WMI method on each one kept. WMI return codes
 * become a success flag and message through the shared WMIERR table. Init and Exit add and remove
 * handlers on the static NetworkChange events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management; // need to add System.Management to your project references.
using ROOT.CIMV2;
using ROOT.CIMV2.Win32;
using System.Net.NetworkInformation;
using utilities;

namespace BrinoZo
{
    /// <summary>
    /// MOAdapter - Manageable Object (MO) Adapter
    /// MOAdapter is an adapter between when .NET programming interface and WMI MO Classes.
    /// It converts and maps a subset of the common get/set .NET interface to WMI Object.
    /// To get Instance,
    ///     ROOT.CIMV2.Win32.NetworkAdapterConfiguration.GetInstances() where always use "Win32.NetworkAdapterConfiguration",
    ///     but there might be multiple instances can return.
    ///     For example, Adhoc/Access Point will show up more than one instance in NetworkAdapterConfiguration.
    /// C# WMI path:
    ///     ROOT.CIMV2.Win32.NetworkAdapterConfiguration.GetInstances();
    /// </summary>
    public class MOAdapter
    {
        /// <summary>
        /// Turns a 12-character hex MAC with no separators into colon form by inserting a colon at
        /// offsets 2, 5, 8, 11 and 14; each offset counts the colons already added, so 001A2B3C4D5E
        /// becomes 00:1A:2B:3C:4D:5E. Null or empty input returns null, and a string too short for
        /// a later offset makes Insert throw.
        /// </summary>
        static string _formatMac(string mac)
        {
            if (string.IsNullOrEmpty(mac))
            {
                return null;
            }
            for (int i = 1; i < 6; i++)
            {
                mac = mac.Insert(3 * i - 1, ":");
            }
            return mac;
        }

        /// <summary>
        /// Wired and Wireless are fixed at 1 and 2, so UnSupport takes 3 implicitly.
        /// </summary>
        public enum InterfaceType
        {
            Wired = 1,
            Wireless = 2,
            UnSupport
        }

        /// <summary>
        /// Returns the type of the first live interface whose reformatted physical address equals
        /// the WMI MACAddress. The comparison is case-sensitive, so both sides must use the same
        /// letter case. An Ethernet match counts as wired only when the WMI description is not
        /// virtual, and a wireless match needs only the MAC. Every other interface type is skipped,
        /// and with no match the result is UnSupport.
        /// </summary>
        static InterfaceType getInterfaceType(NetworkAdapterConfiguration obj)
        {
            String macAddress = obj.MACAddress;
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                switch (networkInterface.NetworkInterfaceType)
                {
                    case NetworkInterfaceType.Ethernet:
                        if (string.Compare(_formatMac(networkInterface.GetPhysicalAddress().ToString()), macAddress) == 0 && !isVirtualInterface(obj))
                        {
                            return InterfaceType.Wired;
                        }
                        break;
                    case NetworkInterfaceType.Wireless80211:
                        if (string.Compare(_formatMac(networkInterface.GetPhysicalAddress().ToString()), macAddress) == 0)
                        {
                            return InterfaceType.Wireless;
                        }
                        break;
                    default:
                        break;
                }
            }

            return InterfaceType.UnSupport;
        }

        /// <summary>
        /// Treats an adapter as virtual when its WMI description contains vmware or virtual in any
        /// letter case; a null or empty description counts as physical.
        /// </summary>
        static bool isVirtualInterface(NetworkAdapterConfiguration obj)
        {
            String description = obj.Description;
            if (string.IsNullOrEmpty(description))
            {
                return false;
            }
            
            if ((-1 < description.ToLower().IndexOf("vmware")) || (-1 < description.ToLower().IndexOf("virtual")))
            {
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// the HAL ( hardware access layer) here is to:
    /// 1)HAL wraps the Win32.NetworkAdapterConfiguration to presumably easier use interfaces.
    /// 
    /// 2)Unify the error code and messages.
    /// 
    /// 3)Another important responsibility is that HAL is recording online status from beginning;
    ///     keep up to date with hardware changes such as plug/play, device change, etc., so high layer
    ///     software do not need to worry about the state transitions or change.
    /// 
    /// </summary>
    public class WiredNWResponse
    {
        public bool Success { get; set; }
        public string ResponseMessage { get; set; }
    }

    public class Wired
    {
        static object _mutex = new object();
        static bool _initialized = false;
        static bool Initialized
        {
            get{return _initialized;}
            set{lock(_mutex){_initialized = value;}}
        }

        /// <summary>
        /// Subscribes the given handlers to the process-wide NetworkChange events, skipping null
        /// ones, and marks the class initialized. Each call adds the handlers again, so a delegate
        /// passed twice runs twice per event until Exit removes it twice.
        /// </summary>
        public static void Init(NetworkAddressChangedEventHandler addrhdr = null, NetworkAvailabilityChangedEventHandler availhdr = null)
        {
            Utils.Log.Debug(System.Reflection.Assembly.GetExecutingAssembly().FullName);
            Utils.Log.Debug(string.Format("Wired.Init(): Initialized={0}, addrhdr=null:{1}, availhdr=null:{2}",
                Initialized, (addrhdr == null), (availhdr == null)));
            if (availhdr != null)
            {
                NetworkChange.NetworkAvailabilityChanged += availhdr;
            }
            if (addrhdr != null)
            {
                NetworkChange.NetworkAddressChanged += addrhdr;
            }
            Initialized = true;
            Utils.Log.Debug(string.Format("Wired.Init() END: Initialized={0}", Initialized));
        }

        /// <summary>
        /// Unsubscribes the handlers added by Init and swallows any exception; Initialized stays
        /// true afterwards.
        /// </summary>
        public static void Exit(NetworkAddressChangedEventHandler addrhdr, NetworkAvailabilityChangedEventHandler availhdr)
        {
            try
            {
                if (availhdr != null)
                {
                    NetworkChange.NetworkAvailabilityChanged -= availhdr;
                }
                if (addrhdr != null)
                {
                    NetworkChange.NetworkAddressChanged -= addrhdr;
                }
            }
            catch (Exception )
            {
            }
        }


        /// <summary>
        /// Maps WMI return codes to log and response messages. The 0x41 entry doubles as the
        /// fallback text for unlisted codes, and both helpers below read it.
        /// </summary>
        public static Dictionary<uint, string> WMIERR = new Dictionary<uint, string>{
            {0x0,"Successful completion, no reboot required"},
            {0x1,"Successful completion, reboot required"},
            {0x40,"Method not supported on this platform"},
            {0x42,"Invalid subnet mask"},
            {0x43,"An error occurred while processing an Instance that was returned"},
            {0x46,"Invalid IP address"},
            {0x47,"Invalid gateway IP address)"},
            {0x61,"Interface not configurable"},
            {0x51,"Unable to configure DHCP service"},
            {0x5B,"Access denied"},
            {0x62,"Not all DHCP leases could be released/renewed"},
            {0x64,"DHCP not enabled on adapter"},
            {0x5D,"Already exists"},
            {0x41,"Unknown failure"},
            {0x80070781, "Lack of administrative rights"},
        };

        /// <summary>
        /// Upper limit on entries passed to SetDNSServer.
        /// </summary>
        public static int MAX_DNS_SERVER_NR = 4;

        /// <summary>
        /// Logs the message for err, or the unknown-failure text with the raw number. It reports
        /// success only for 0 and 1, so a reboot-required result still counts as success and every
        /// other code, listed or not, returns false.
        /// </summary>
        public static bool WMIErrChk(uint err)
        {
            if (WMIERR.ContainsKey(err))
            {
                Utils.Log.Debug(WMIERR[err]);
            }
            else
            {
                Utils.Log.Debug(string.Format("{0}, errno={1}",WMIERR[0x41],err));
            }

            return (err == 0x0) || (err == 0x1);
        }

        /// <summary>
        /// Returns the table message for err, or the 0x41 entry for unlisted codes.
        /// </summary>
        public static string WMIErrMsg(uint err)
        {
            if (WMIERR.ContainsKey(err))
            {
                return WMIERR[err];
            }

            return WMIERR[0x41];
        }

        /// <summary>
        /// Reads the Hostname value from the TCP/IP parameters key. A missing key, a missing value
        /// or any exception yields an empty string; that includes a non-string value, whose cast
        /// throws.
        /// </summary>
        public static string GetHostname()
        {
            Utils.Log.Debug("Wired.GetHostname()");
            string hostname = string.Empty;
            try
            {
                string tcpParameterPath = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";
                // Opened for reading only, so a process without write rights still reads it.
                using (var tcpPara = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(tcpParameterPath, false))
                {
                    if (tcpPara != null)
                    {
                        hostname = (string)tcpPara.GetValue("Hostname", string.Empty);
                    }
                    else
                    {
                        Utils.Log.Debug(string.Format("Wired.GetHostname(): {0} registry key not found.", tcpParameterPath));
                        hostname = string.Empty;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Log.Warning(string.Format("Wired.GetHostname(): Got Exception:{0}", e));
                hostname = string.Empty;
            }
            return hostname;
        }

        /// <summary>
        /// Writes the name to both Hostname and NV Hostname and returns true once both writes
        /// succeed. Null, empty or whitespace-only names return false without touching the
        /// registry. Opening the key for writing needs write rights, and any exception there or in
        /// SetValue is logged and turned into false.
        /// </summary>
        public static bool SetHostname(string hostname)
        {
            Utils.Log.Debug(string.Format("Wired.SetHostname(): hostname={0}", hostname));
            bool retVal = false;
            try
            {
                if (string.IsNullOrEmpty(hostname) || string.IsNullOrWhiteSpace(hostname))
                {
                    return retVal;
                }

                string tcpParameterPath = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";
                using (var tcpPara = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(tcpParameterPath, true))
                {
                    if (tcpPara != null)
                    {
                        tcpPara.SetValue("Hostname",hostname);
                        // If this second write throws, Hostname has already changed while the
                        // method returns false.
                        tcpPara.SetValue("NV Hostname",hostname);
                        retVal = true;
                    }
                    else
                    {
                        Utils.Log.Debug(string.Format("Wired.SetHostname(): {0} registry key not found.", tcpParameterPath));
                        retVal = false;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Log.Error(string.Format("Wired.SetHostname(): Got Exception:{0}", e));
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Sets the DNS search order on each IP-enabled adapter, or only on the one whose Index
        /// equals ind. A null set passes null to SetDNSServerSearchOrder. Otherwise blank entries
        /// are removed from the caller's own set in place, and the array follows the set's
        /// enumeration order. The response holds the last adapter's outcome, so an earlier failure
        /// is lost if a later adapter succeeds; it stays Successful when nothing matches.
        /// </summary>
        public static WiredNWResponse SetDNSServer(HashSet<string> dnss = null, uint? ind = null)
        {
            Utils.Log.Debug(string.Format("Wired.SetDNSServer(): ind={0}, dnss=[", ind));
            WiredNWResponse response = new WiredNWResponse(){Success = true, ResponseMessage = "Successful"};
            if(dnss != null)
            {
                // The count is checked before blanks are dropped: five entries, one of them blank,
                // are rejected even though only four would be sent.
                if (dnss.Count > MAX_DNS_SERVER_NR)
                {
                    string msg = string.Format("Max allowed DNS={0}", MAX_DNS_SERVER_NR);
                    Utils.Log.Debug(msg);
                    response.Success = false;
                    response.ResponseMessage = msg;
                    return response;
                }

                dnss.RemoveWhere(s => string.IsNullOrEmpty(s) | string.IsNullOrWhiteSpace(s));
            }
            Utils.Log.Debug("]");

            try
            {
                foreach (NetworkAdapterConfiguration obj in NetworkAdapterConfiguration.GetInstances())
                {
                    if (obj.IPEnabled)
                    {
                        if (!ind.HasValue || (ind.Value == obj.Index))
                        {
                            string[] val = null;
                            if (dnss != null)
                            {
                                val = dnss.ToArray();
                            }
                            uint retVal = obj.SetDNSServerSearchOrder(val);
                            Utils.Log.Debug("Wired.SetDNSServer(): SetDNSServerSearchOrder()");
                            // Code 0x60 is not in WMIERR; it is reported as success with the
                            // code-0 message and ends the loop, so later matching adapters are not
                            // updated.
                            if (retVal == 0x60)
                            {
                                response.Success = true;
                                response.ResponseMessage = WMIErrMsg(0);
                                return response;
                            }
                            response.Success = WMIErrChk(retVal);
                            response.ResponseMessage = WMIErrMsg(retVal);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception ends the loop and returns its message, while adapters already
                // updated keep their new servers.
                Utils.Log.Debug(string.Format("Wired.SetDNSServer(): Got Exception:{0}", e));
                response.Success = false;
                response.ResponseMessage = e.Message;
                return response;
            }

            return response;
        }

        /// <summary>
        /// Switches each IP-enabled adapter, or only the one whose Index equals ind, to DHCP. The
        /// result comes from the last adapter processed, so a later success hides an earlier
        /// failure. It is false when nothing matches, unlike the response-based setters, which
        /// default to success.
        /// </summary>
        public static bool EnableDHCP(uint? ind = null)
        {
            Utils.Log.Debug(string.Format("Wired.EnableDHCP(): ind={0}", ind));
            bool retVal = false;

            try
            {
                foreach (NetworkAdapterConfiguration obj in NetworkAdapterConfiguration.GetInstances())
                {
                    if (obj.IPEnabled)
                    {
                        if (!ind.HasValue || (ind.Value == obj.Index))
                        {
                            Utils.Log.Debug("Wired.EnableDHCP(): WMI.EnableDHCP()");
                            retVal = WMIErrChk(obj.EnableDHCP());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Log.Error(string.Format("Wired.EnableDHCP(): Got Exception:{0}", e));
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// For each IP-enabled adapter, or only the one whose Index equals ind, runs EnableStatic
        /// with one address and mask, then SetGateways with metric 1. The first failing code
        /// returns at once with its message, leaving adapters and steps already done in place. When
        /// no adapter matches, the response stays Successful.
        /// </summary>
        public static WiredNWResponse SetStaticIP(string ipaddr, string subnetmask, string gateway, uint? ind = null)
        {
            string ipmsg = Utils.Log.ObfuscateIPAddress(ipaddr);
            Utils.Log.Debug(string.Format("Wired.SetStaticIP():ip:{0}, mask:{1}, gw:{2}, ind={3}", ipmsg, subnetmask, gateway, ind));
            WiredNWResponse response = new WiredNWResponse(){Success = true, ResponseMessage = "Successful"};

            try
            {
                foreach (NetworkAdapterConfiguration obj in NetworkAdapterConfiguration.GetInstances())
                {
                    if (obj.IPEnabled)
                    {
                        if(ind.HasValue && (ind.Value != obj.Index))
                        {
                            continue;
                        }

                        Utils.Log.Debug("Wired.SetStaticIP(): WMI.EnableStatic()");
                        uint retVal = obj.EnableStatic(new string[] { ipaddr }, new string[] { subnetmask });
                        if (!WMIErrChk(retVal))
                        {
                            response.Success = false;
                            response.ResponseMessage = WMIErrMsg(retVal);
                            return response;
                        }

                        Utils.Log.Debug("Wired.SetStaticIP(): WMI.SetGateways()");
                        retVal = obj.SetGateways(new string[] { gateway }, new ushort[] { 1 });
                        if (!WMIErrChk(retVal))
                        {
                            response.Success = false;
                            response.ResponseMessage = WMIErrMsg(retVal);
                            return response;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Log.Error(string.Format("Wired.SetStaticIP(): Got Exception:{0}", e));
                response.Success = false;
                response.ResponseMessage = e.Message;
                return response;
            }
            return response;
        }

        /// <summary>
        /// Collects the IP-enabled configurations; on an exception it logs and returns those
        /// gathered before the failure instead of throwing.
        /// </summary>
        public static List<NetworkAdapterConfiguration> List()
        {
            Utils.Log.Debug("Wired.List()");
            List<NetworkAdapterConfiguration> nas = new List<NetworkAdapterConfiguration>();
            try
            {
                foreach (NetworkAdapterConfiguration obj in NetworkAdapterConfiguration.GetInstances())
                {
                    if (obj.IPEnabled)
                    {
                        nas.Add(obj);
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Log.Error(string.Format("Wired.List(): Got Exception:{0}",e));
            }
            return nas;
        }


    }
}
