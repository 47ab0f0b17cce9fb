using System;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using BrinoZo;
using NativeWifi;
using ROOT.CIMV2.Win32;


namespace ServiceOS.NetworkSvc
{
    class NTHelper
    {

        #region --- Conversion Functions --- 

        /// <summary>
        /// Convert from WifiConnectStatus to the final Networks status - ConnectivityState
        /// </summary>
        /// <param name="wifiStatus">WifiConnectStatus </param>
        /// <returns>ConnectivityState</returns>
        /// 

        internal static ConnectivityState ConverToFinalState(WifiConnectStatus wifiStatus)
        {
            // Any status not matched below, including FailedConnected, stays UNKNOWN.
            ConnectivityState connState = ConnectivityState.UNKNOWN;

            switch (wifiStatus)
            {
                case WifiConnectStatus.Connected:
                    connState = ConnectivityState.CONNECTED;
                    break;
                case WifiConnectStatus.Connecting:
                    connState = ConnectivityState.CONNECTING;
                    break;
                // A profile error is reported as disconnected rather than as a failure, so callers
                // see no separate error state.
                case WifiConnectStatus.ErrorProfile:
                    connState = ConnectivityState.DISCONNECTED;
                    break;
                case WifiConnectStatus.Disconnected:
                    connState = ConnectivityState.DISCONNECTED;
                    break;
                case WifiConnectStatus.FailedConnected:
                    connState = ConnectivityState.UNKNOWN;
                    break;
            }

            return connState;
        }

        /// <summary>
        /// Convert from the Raw device type to NICType.
        /// </summary>
        /// <param name="type"> Raw device type defined in .NET Core </param>
        /// <returns>NICType</returns>
        internal static NICType GetDeviceType(NetworkInterfaceType type)
        {
            NICType nType = NICType.UNKNOWN;


            // Only 802.11 and the listed Ethernet variants are classified; loopback, tunnel, PPP
            // and every other type fall to UNKNOWN.
            switch (type)
            {
                case NetworkInterfaceType.Wireless80211:
                    nType = NICType.WIRELESS;
                    break;
                case NetworkInterfaceType.Ethernet:
                case NetworkInterfaceType.Ethernet3Megabit:
                case NetworkInterfaceType.FastEthernetT:
                case NetworkInterfaceType.FastEthernetFx:
                case NetworkInterfaceType.GigabitEthernet:
                    nType = NICType.WIRED;
                    break;
                default:
                    nType = NICType.UNKNOWN;
                    break;
            }

            return nType;
        }


        /// <summary>
        /// Check if the Nic device is up, in this case, this device should be active and so can get the IP address by DHCP.
        /// </summary>
        /// <param name="nicType">The specific device (Wired/Wireless)</param>
        /// <param name="ni">The raw device information</param>
        /// <returns>True if it is, otherwise, false</returns>
        internal static bool IsDeviceUp(NICType nicType, NetworkInterface ni)
        {
            bool result = false;

            // All four checks must hold: the type must match the one asked for, the link must be
            // up, the reported speed must be non-zero, and the facility check (with a zero
            // argument) must pass.
            if (nicType == GetDeviceType(ni.NetworkInterfaceType)
                && ni.OperationalStatus == OperationalStatus.Up
                && ni.Speed > 0
                && NTFacility.IsNetworkAvailable(ni, 0L)
                )
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Configure the IP address into the target interface (wired/wireless)
        /// </summary>
        /// <param name="ni">The target interface</param>
        /// <param name="ip_address">The ip address</param>
        /// <param name="subnet_mask">The subnet mask address</param>
        /// <returns></returns>
        internal static NICConfigStatus SetIP(NetworkInterface ni, string ip_address, string subnet_mask)
        {
            // Adapters are matched to WMI configurations by description text, compared
            // case-insensitively in the current culture. The first match wins, so two adapters
            // with the same description would both resolve to the first one.
            ROOT.CIMV2.Win32.NetworkAdapterConfiguration.NetworkAdapterConfigurationCollection nicCol = ROOT.CIMV2.Win32.NetworkAdapterConfiguration.GetInstances();
            foreach (ROOT.CIMV2.Win32.NetworkAdapterConfiguration config in nicCol)
            {
                if (config != null)
                {
                    // With a null or blank description nothing can match, and the method falls
                    // through to Unknown without calling WMI.
                    if (!string.IsNullOrWhiteSpace(ni?.Description))
                    {
                        if (string.Equals(config?.Description, ni?.Description, StringComparison.CurrentCultureIgnoreCase))
                        {
                            // Only one address and one mask are passed, so any other static
                            // addresses on the adapter are replaced by this single pair.
                            var result = config.EnableStatic(new string[] { ip_address }, new string[] { subnet_mask });
                            return TranslateWMIToNetSvcStatus(result);
                        }
                    }
                }
            }

            // Unknown here means no configuration matched the adapter; it is not a WMI result
            // code.
            return NICConfigStatus.Unknown;
        }


        /// <summary>
        /// SHOULD ONLY BE USED FOR TEST!
        /// </summary>
        /// <param name="ni"></param>
        /// <param name="gateway"></param>
        /// <returns></returns>
        internal static NICConfigStatus SetGateway(NetworkInterface ni, string gateway)
        {
            ROOT.CIMV2.Win32.NetworkAdapterConfiguration.NetworkAdapterConfigurationCollection nicCol = ROOT.CIMV2.Win32.NetworkAdapterConfiguration.GetInstances();
            foreach (ROOT.CIMV2.Win32.NetworkAdapterConfiguration config in nicCol)
            {
                if (config != null)
                {
                    if (!string.IsNullOrWhiteSpace(ni?.Description))
                    {
                        if (string.Equals(config?.Description, ni?.Description, StringComparison.CurrentCultureIgnoreCase))
                        {
                            // A single gateway is set with a metric of 1.
                            var result = config.SetGateways(new string[] { gateway }, new ushort[] { 1 });
                            return TranslateWMIToNetSvcStatus(result);
                        }
                    }
                }
            }

            return NICConfigStatus.Unknown;
        }


        internal static NICConfigStatus SetDNS(NetworkInterface ni, string DNS)
        {
            ROOT.CIMV2.Win32.NetworkAdapterConfiguration.NetworkAdapterConfigurationCollection nicCol = ROOT.CIMV2.Win32.NetworkAdapterConfiguration.GetInstances();
            foreach (ROOT.CIMV2.Win32.NetworkAdapterConfiguration config in nicCol)
            {
                if (config != null)
                {
                    if (!string.IsNullOrWhiteSpace(ni?.Description))
                    {
                        if (string.Equals(config?.Description, ni?.Description, StringComparison.CurrentCultureIgnoreCase))
                        {
                            var result = config.SetDNSServerSearchOrder(DNS.Split(','));
                            return TranslateWMIToNetSvcStatus(result);
                        }
                    }
                }
            }

            return NICConfigStatus.Unknown;
        }


        internal static NICConfigStatus SetWINS(NetworkInterface ni, string priWINS, string secWINS)
        {
            ROOT.CIMV2.Win32.NetworkAdapterConfiguration.NetworkAdapterConfigurationCollection nicCol = ROOT.CIMV2.Win32.NetworkAdapterConfiguration.GetInstances();
            foreach (ROOT.CIMV2.Win32.NetworkAdapterConfiguration config in nicCol)
            {
                if (config != null)
                {
                    if (!string.IsNullOrWhiteSpace(ni?.Description))
                    {
                        if (string.Equals(config?.Description, ni?.Description, StringComparison.CurrentCultureIgnoreCase))
                        {
                            // Both WINS servers are passed as given; per the code table below, WMI
                            // returns 75 when neither is defined, which maps to
                            // InvalidConfiguration.
                            var result = config.SetWINSServer(priWINS, secWINS);
                            return TranslateWMIToNetSvcStatus(result);
                        }
                    }
                }
            }

            return NICConfigStatus.Unknown;
        }


        internal static bool IsWiredConnected(NICDevice wired)
        {
            // Throws if wired or its Interface is null.
            return NTFacility.isWiredConnected(wired.Interface.Id);
        }

        /// <summary>
        /// Resolution runs in three steps: card description to PnP device id, then the driver bound
        /// to that id, then the version of the driver file.
        /// </summary>
        internal static DriverInformation GetDirverInfo(string wifiCardName)
        {
            var pnpId = GetPnpDeviceIDByWifiCardName(wifiCardName);
            var driver = GetDriverByPnpDeviceID(pnpId);
            // Each field falls back to an empty string when no driver was found, so di.Path can be
            // empty.
            DriverInformation di = new DriverInformation()
            {
                Description = driver?.Description ?? string.Empty,
                Name = driver?.Name ?? string.Empty,
                Path = driver?.PathName ?? string.Empty,
                ServiceType = driver?.ServiceType ?? string.Empty,
                Status = driver?.Status ?? string.Empty,
            };

            // GetVersionInfo throws when the path is empty or the file is absent, so a card with
            // no matched driver keeps a null Version and returns the rest.
            if (System.IO.File.Exists(di.Path))
            {
                di.Version = System.Diagnostics.FileVersionInfo.GetVersionInfo(di.Path).FileVersion;
            }

            return di;
        }

        /// <summary>
        /// Returns an empty string, never null, for a blank name, no match, or any WMI error.
        /// </summary>
        private static string GetPnpDeviceIDByWifiCardName(string wifiCardName)
        {
            if (string.IsNullOrWhiteSpace(wifiCardName))
            {
                return string.Empty;
            }

            try
            {
                var netCards = NetworkAdapter.GetInstances();
                if (netCards == null)
                {
                    return string.Empty;
                }

                foreach (var card in netCards)
                {
                    if (card != null)
                    {
                        if (string.Equals(wifiCardName, card.Description, StringComparison.CurrentCultureIgnoreCase))
                        {
                            // The first adapter whose description matches is used; this can still
                            // be null if WMI reports no PnP id.
                            return card.PNPDeviceID;
                        }
                    }
                }


                return string.Empty;
            }
            catch (Exception e)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns null for a blank id, no match, or any WMI error.
        /// </summary>
        private static SystemDriver GetDriverByPnpDeviceID(string pnpID)
        {
            if (string.IsNullOrWhiteSpace(pnpID))
            {
                return null;
            }
            try
            {
                var associations = SystemDriverPNPEntity.GetInstances();
                if (associations == null)
                {
                    return null;
                }

                foreach (var association in associations)
                {
                    if(association != null)
                    {
                        if(association.Antecedent != null && association.Dependent != null)
                        {
                            // In each driver-to-device association, Antecedent is read as the PnP
                            // entity and Dependent as the driver.
                            var pid = new PNPEntity(association.Antecedent).PNPDeviceID;
                            if (string.Equals(pid, pnpID, StringComparison.CurrentCultureIgnoreCase))
                            {
                                return new SystemDriver(association.Dependent);
                            }
                        }
                    }
                }

                return null;
            }
            catch (Exception e)
            {
                return null;
            }
        }

        /// <summary>
        /// Translate the status from WMI method to the status we defined.
        /// </summary>
        /// <param name="rawStatus">status code returned from WMI method</param>
        /// <returns>The status code returned by this Library</returns>
        internal static NICConfigStatus TranslateWMIToNetSvcStatus(UInt32 rawStatus)
        {
            // WMI return codes are grouped into four outcomes; any code not listed stays Unknown.
            NICConfigStatus status = NICConfigStatus.Unknown;

            switch (rawStatus)
            {
                //0        Successful completion(no reboot required) 
                //1        Successful completion, reboot required 
                case 0:
                // Code 1 counts as success even though a reboot is still needed for the change to
                // take effect.
                case 1:
                    status = NICConfigStatus.Successful;
                    break;

                //64        Method not supported on this platform 
                //84        IP not enabled on adapter 
                //85        IPX not enabled on adapter
                //97        Interface not configurable 
                //100        DHCP not enabled on adapter
                //2147786788        Could not rename the connection, the name is already in use
                case 64:
                case 84:
                case 85:
                case 97:
                case 100:
                // This value is larger than int.MaxValue, which is why the switch is over UInt32.
                case 2147786788:
                    status = NICConfigStatus.Unsupported;
                    break;

                //65        Unknown failure
                //67        An error occurred while processing an instance that was returned.
                //72        An error occurred while accessing the Registry for the requested information. 
                //78        File copy failed 
                //80        Unable to configure TCP/IP service 
                //81        Unable to configure DHCP service 
                //82        Unable to renew DHCP lease 
                //83        Unable to release DHCP lease 
                //86        Frame/network number bounds error 
                //91        Access denied 
                //92        Out of memory 
                //93        Already exists 
                //94        Path, file, or object not found 
                //95        Unable to notify service 
                //96        Unable to notify DNS service 
                //98        Not all DHCP leases could be released or renewed 
                case 65:
                case 67:
                case 72:
                case 78:
                case 80:
                case 81:
                case 82:
                case 83:
                case 86:
                case 91:
                case 92:
                case 93:
                case 94:
                case 95:
                case 96:
                case 98:
                    status = NICConfigStatus.Failed;
                    break;
                //66        Invalid subnet mask 
                //68		Invalid input parameter 
                //69		More than five gateways specified 
                //70        Invalid IP address 
                //71        Invalid gateway IP address 
                //73        Invalid domain name 
                //74        Invalid host name 
                //75        No primary or secondary WINS server defined 
                //76        Invalid file 
                //77        Invalid system path 
                //79        Invalid security parameter 
                //87        Invalid frame type 
                //88        Invalid network number 
                //89        Duplicate network number 
                //90        Parameter out of bounds 
                case 66:
                case 68:
                case 69:
                case 70:
                case 71:
                case 73:
                case 74:
                case 75:
                case 76:
                case 77:
                case 79:
                case 87:
                case 88:
                case 89:
                case 90:
                    status = NICConfigStatus.InvalidConfiguration;
                    break;

                default:
                    status = NICConfigStatus.Unknown;
                    break;
            }

            return status;
        }

        /// <summary>
        /// Blank input is returned unchanged, which may be null. A non-GUID string gives an empty
        /// string. A valid GUID gives the lowercase "D" form, e.g. "{ABCD...}" becomes "abcd...".
        /// </summary>
        internal static string NormalizeGuidString(string rawGuid)
        {
            if(string.IsNullOrWhiteSpace(rawGuid))
            {
                return rawGuid;
            }

            if (Guid.TryParse(rawGuid, out Guid guid))
            {
                return guid.ToString().ToLower();
            }

            return string.Empty;
        }

        #endregion
    }
}
