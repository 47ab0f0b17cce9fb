/*
 * Wraps one network adapter, reading its DNS servers, IPv4 address, mask and gateway live from the
 * interface's IP properties on each access, and changing the adapter through WMI. EnableNIC,
 * Configure and GetDriverInfo run on the thread pool and call into NTHelper, which finds the
 * matching WMI adapter by GUID or by description. Configuration failures come back as exceptions
 * through EnsureSuccess. The proxy is held only in memory: SetupProxy builds it and ResetProxy
 * clears it, and both write the shared volatile field that Proxy reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Management;
using NativeWifi;
using System.Net.NetworkInformation;
using BrinoZo;
using System.Net;

namespace ServiceOS.NetworkSvc
{
    public class NICDevice
    {
        private NetworkInterface _interface;
        private NICType _type;
        /// <summary>
        /// Written by SetupProxy on a pool thread and by ResetProxy, and read by Proxy; volatile
        /// makes each read see the most recent reference written.
        /// </summary>
        private volatile WebProxy _proxy;
        /// <summary>
        /// Set only by the private constructor, so it stays null for devices built from a bare
        /// NetworkInterface.
        /// </summary>
        private WlanClient.WlanInterface _wirelessInterface;

        public NetworkInterface Interface
        {
            get { return _interface; }
        }

        public NICType Type
        {
            get { return _type; }
        }

        /// <summary>
        /// Type is fixed here from the interface type and is never changed afterwards.
        /// </summary>
        public NICDevice(NetworkInterface nicDevice)
        {
            _interface = nicDevice;
            _type = NTHelper.GetDeviceType(nicDevice.NetworkInterfaceType);
        }

        /// <summary>
        /// Returns null instead of throwing when either the wireless interface or its
        /// NetworkInterface is missing, because the private constructor dereferences both.
        /// </summary>
        public static NICDevice CreateFromWlanInterface(WlanClient.WlanInterface wirelessInterface)
        {
            if (wirelessInterface == null || wirelessInterface.NetworkInterface == null)
            {
                return null;
            }

            return new NICDevice(wirelessInterface);
        }

        private NICDevice(WlanClient.WlanInterface wirelessInterface)
        {
            _interface = wirelessInterface.NetworkInterface;
            _type = NTHelper.GetDeviceType(wirelessInterface.NetworkInterface.NetworkInterfaceType);
            _wirelessInterface = wirelessInterface;
        }

        internal WlanClient.WlanInterface WirelessInterface
        {
            get
            {
                return _wirelessInterface;
            }
        }

        public List<string> DNS
        {
            get
            {
                var dns = new List<string>();
                // Builds a new list on every read and skips null entries; a missing interface or
                // property set gives an empty list, never null.
                var entries = _interface?.GetIPProperties()?.DnsAddresses;
                if (entries == null)
                {
                    return dns;
                }

                foreach (var entry in entries)
                {
                    if(entry != null)
                    {
                        dns.Add(entry.ToString());
                    }
                }

                return dns;
            }
        }

        public IPAddress Gateway
        {
            get
            {
                var i = _interface;
                if (i == null)
                {
                    return null;
                }

                var ipProperties = i.GetIPProperties();
                if (ipProperties == null)
                {
                    return null;
                }

                var entries = ipProperties.GatewayAddresses;
                if (entries == null)
                {
                    return null;
                }

                // Returns the first IPv4 gateway and skips IPv6 ones; null when there is no
                // interface, no properties or no IPv4 gateway.
                return entries.FirstOrDefault(x => x.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.Address;
            }
        }
        
        public IPAddress IP
        {
            get
            {
                var i = _interface;
                if (i == null)
                {
                    return null;
                }

                var ipProperties = i.GetIPProperties();
                if(ipProperties == null)
                {
                    return null;
                }

                var entries = ipProperties.UnicastAddresses;
                if(entries == null)
                {
                    return null;
                }

                // Picks the first IPv4 unicast address whose suffix does not come from the
                // link-layer address; null when none qualifies.
                return entries.FirstOrDefault(x => x.SuffixOrigin != SuffixOrigin.LinkLayerAddress && x.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.Address;

            }
        }

        public IPAddress Mask
        {
            get
            {
                var i = _interface;
                if (i == null)
                {
                    return null;
                }

                var ipProperties = i.GetIPProperties();
                if (ipProperties == null)
                {
                    return null;
                }

                var entries = ipProperties.UnicastAddresses;
                if (entries == null)
                {
                    return null;
                }

                // Uses the same filter as IP, so it returns the mask of the address IP reports, as
                // long as nothing changes between the two reads.
                return entries.FirstOrDefault(x => x.SuffixOrigin != SuffixOrigin.LinkLayerAddress && x.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.IPv4Mask;
            }
        }

        public WebProxy Proxy
        {
            get
            {
                return _proxy;
            }
        }

        /// <summary>
        /// Scans every WMI network adapter, compares its GUID with the interface Id, and enables or
        /// disables each match; with no match the task completes without changes.
        /// </summary>
        public async Task EnableNIC(bool enable)
        {
            await Task.Run(() => {
                try
                {
                    var instances = ROOT.CIMV2.Win32.NetworkAdapter.GetInstances();
                    foreach (var ni in instances)
                    {
                        if (ni != null)
                        {
                            Guid wmiId;
                            // Adapters whose GUID is missing or cannot be parsed are skipped.
                            if (!Guid.TryParse(ni.GUID, out wmiId))
                            {
                                continue;
                            }
                            // Guid.Parse throws if the interface Id is not a GUID; the catch below
                            // logs it and rethrows, so the task fails.
                            Guid niId = Guid.Parse(_interface.Id);
                            if (Object.Equals(wmiId, niId))
                            {
                                var res = enable ? ni.Enable() : ni.Disable();
                                // A result other than success, like any error below, fails the
                                // task, so callers learn that the change did not work.
                                EnsureSuccess(NTHelper.TranslateWMIToNetSvcStatus(res));
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                    throw;
                }
            });
        }

        /// <summary>
        /// Applies the TCP/IP configuration passed in to this instance.
        /// </summary>
        /// <returns></returns>
        public async Task Configure(IPAddress ip, IPAddress mask, IPAddress gateway, IPAddress[] dnss)
        {
            await Task.Run(() => {
                try
                {
                    // The steps run in order and stop at the first exception or WMI status other
                    // than success, which fails the task: a null argument stops every step that
                    // follows it, while earlier steps stay applied.
                    EnsureSuccess(NTHelper.SetIP(_interface, ip.ToString(), mask.ToString()));
                    // SetGateway sets a single gateway with metric 1. Like SetIP, it finds the
                    // adapter by a case-insensitive match on its description.
                    EnsureSuccess(NTHelper.SetGateway(_interface, gateway.ToString()));
                    EnsureSuccess(NTHelper.SetDNS(_interface, string.Join(",", dnss.Select(x => x.ToString()))));
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                    throw;
                }
            });
        }

        /// <summary>
        /// Only Successful passes, so every other status throws with that status named in the
        /// message, including the Unknown returned when no adapter matches.
        /// </summary>
        private static void EnsureSuccess(NICConfigStatus status)
        {
            if (status != NICConfigStatus.Successful)
            {
                throw new InvalidOperationException("The WMI step ended with status " + status);
            }
        }

        /// <summary>
        /// Get the driver information if it has. The driver information will have bas information and especially the version.
        /// Not suitable for loopback interface.
        /// </summary>
        /// <returns>DriverInformation object, never null</returns>
        public async Task<DriverInformation> GetDriverInfo()
        {
            // Starts as an empty object, so an exception inside the task still leaves a non-null
            // result whose fields are all null.
            DriverInformation driver = new DriverInformation();
            await Task.Run(() => {
                try
                {
                    // The driver is found from the adapter description by way of its PnP device
                    // ID; a failed lookup gives empty strings and a null Version.
                    driver = NTHelper.GetDirverInfo(_interface.Description);
                }
                catch (Exception e)
                {
                    // Errors are only logged here, unlike in EnableNIC and Configure, so the
                    // caller gets the empty object instead of a faulted task.
                    Console.WriteLine(e.ToString());

                }
            });

            return driver;
        }

        /// <summary>
        /// Dis-Enable proxy for this specified NIC device. This is just to satisfy the same interface of Windows platform.
        /// The proxy information will not be stored persistently in this class.
        /// Any change to the host or port of the proxy will not be able to commit to the system. 
        /// </summary>
        public void ResetProxy()
        {
            // Clears only the in-memory field; no system setting is touched.
            _proxy = null;
        }

        /// <summary>
        /// Sets up the proxy for this NIC device.
        /// Parameter are host's name, port, username and password only when this proxy needs user credentials.
        /// Otherwise, proxy will use default credentials.
        /// </summary>
        /// <returns></returns>
        public async Task SetupProxy(string proxyHost, string proxyPort, string userName = null, string pwd = null)
        {
            await Task.Run(() => {
                try
                {
                    // A blank host leaves any earlier proxy in place, and the task completes
                    // normally.
                    if (string.IsNullOrWhiteSpace(proxyHost))
                    {
                        return;
                    }

                    var portStatus = int.TryParse(proxyPort, out int port);
                    var proxy = portStatus ? new WebProxy(proxyHost, port) : new WebProxy(proxyHost);
                    // A blank user name selects default credentials; otherwise the name and
                    // password become explicit credentials.
                    proxy.UseDefaultCredentials = string.IsNullOrWhiteSpace(userName);
                    if (!proxy.UseDefaultCredentials)
                    {
                        proxy.Credentials = new NetworkCredential(userName, pwd);
                    }

                    // The field is assigned only after the proxy is fully built, so Proxy never
                    // returns a half-configured object.
                    _proxy = proxy;
                }
                catch (Exception e)
                {
                    // Failures are logged but not rethrown, so this task always completes
                    // successfully.
                    Console.WriteLine(e.ToString());
                }
            });
        }
    }

    /// <summary>
    /// Filled by NTHelper.GetDirverInfo: the fields of an unmatched driver are empty strings, and
    /// Version stays null unless the driver file exists.
    /// </summary>
    public class DriverInformation
    {
        public string Version;
        public string Status;
        public string Path;
        public string Description;
        public string Name;
        public string ServiceType;
    }
}
