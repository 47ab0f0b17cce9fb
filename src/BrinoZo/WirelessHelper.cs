/*
 * Static Wi-Fi helpers: a lock-guarded cache of hidden access points, conversion of native WLAN
 * scan results into WifiAccessPoint objects, and small lookups and state mappings.
 * ExtractAccessPoint passes each scanned network through ConvertToWifiAP, which rejects empty
 * SSIDs and unsupported authentication. It then removes SSID duplicates and fills in missing
 * names. IsAutoReConnecting reads the hidden-AP cache that UpdateHiddenAP fills, while GetAP and
 * GetOrderedList work on lists from NTManager or the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ServiceOS.NetworkSvc;
using static NativeWifi.Wlan;
using System.Text;
using utilities;
using NativeWifi;
using System.Management;

namespace BrinoZo
{
    internal class WirelessHelper
    {
        /// <summary>
        /// The list is mutated in place, so readers search it and writers add and remove under
        /// _hiddenAPUpdateLock.
        /// </summary>
        internal static volatile List<WifiAccessPoint> _hiddenAPCache = new List<WifiAccessPoint>();
        /// <summary>
        /// Guards searches as well as changes, because List&lt;T&gt; cannot be read while another
        /// thread modifies it.
        /// </summary>
        private static object _hiddenAPUpdateLock = new object(); 
        /// <summary>
        /// Returns null for a null or empty SSID; otherwise returns the earliest cached entry with
        /// exactly that SSID, compared case-sensitively.
        /// </summary>
        internal static WifiAccessPoint GetHiddenAP(string ssid)
        {
            if (string.IsNullOrEmpty(ssid))
            {
                return null;
            }

            // The volatile field is read once into a local, so the null check and the search use
            // the same list.
            List<WifiAccessPoint> hiddenCache = _hiddenAPCache;
            if (hiddenCache == null)
            {
                return null;
            }

            lock (_hiddenAPUpdateLock)
            {
                return hiddenCache.FirstOrDefault(e => string.Equals(e.SSID, ssid));
            }
        }

        internal static void RemoveHiddenAP(string ssid)
        {
            lock (_hiddenAPUpdateLock)
            {
                List<WifiAccessPoint> hiddenCache = _hiddenAPCache;
                if (hiddenCache == null)
                {
                    return;
                }

                // Removes every entry with the SSID, since UpdateHiddenAP can add the same network
                // more than once.
                hiddenCache.RemoveAll(e => string.Equals(e.SSID, ssid));
            }
        }

        /// <summary>
        /// True only when the cached hidden AP pairs WPA2PSK with TKIP, or WPAPSK with AES. Any
        /// other pairing, or no cached entry, gives false.
        /// </summary>
        internal static bool IsAutoReConnecting(string ssid)
        {
            var ap = GetHiddenAP(ssid);
            if (ap == null)
            {
                return false;
            }
            if (ap.Security == WifiSecurity.WPA2PSK && ap.Encryption == WifiEncryption.TKIP)
            {
                return true;
            }
            if (ap.Security == WifiSecurity.WPAPSK && ap.Encryption == WifiEncryption.AES)
            {
                return true;
            }
            return false;
        }

        internal static void UpdateHiddenAP(WifiAccessPoint ap)
        {
            lock (_hiddenAPUpdateLock)
            {
                var hiddenCache = _hiddenAPCache;
                if (hiddenCache == null)
                {
                    return;
                }

                // No duplicate check: repeated calls add more entries, GetHiddenAP returns the
                // first one, and RemoveHiddenAP removes them all.
                hiddenCache.Add(ap);
            }
		}

        internal static void DeleteProfile(NativeWifi.WlanClient.WlanInterface _interface, string profileName)
        {
            try
            {
                if (_interface != null)
                {
                    _interface.DeleteProfile(profileName);
                    // Runs only after a successful delete; if DeleteProfile throws, the error is
                    // logged and no check is triggered.
                    ConnectivityCheck.Instance.WirelessLocalCheck(NotificationSource.DeleteProfile);
                }
            }
            catch (Exception e)
            {
                Utils.Log.Error("DeleteProfile Exception, Error: " + e.Message);
            }
        }

        internal static List<WifiAccessPoint> ExtractAccessPoint(NativeWifi.Wlan.WlanAvailableNetwork[] networks)
        {
            // Returns null rather than an empty list for no input, but an empty list when every
            // network is rejected.
            if (networks == null || networks.Length == 0)
            {
                return null;
            }

            List<WifiAccessPoint> apList = new List<WifiAccessPoint>();
            foreach (WlanAvailableNetwork network in networks)
            {
                WifiAccessPoint AP = ConvertToWifiAP(network);
                // Duplicates are matched by SSID case-sensitively. The first entry is kept unless
                // it has no Name and the newcomer has one. Example: "Cafe" with empty Name, then
                // "Cafe" named "Cafe" leaves the second, moved to the end of the list.
                if (AP != null)
                {
                    // remove the duplicate AP.
                    WifiAccessPoint existingAP = apList.FirstOrDefault(p => p.SSID.Equals(AP.SSID));

                    //if existingAP == null, we also need to consider cases that localizedSSID have not set. Because all AP that have been added into the list, are all valid.
                    if (existingAP == null && !string.IsNullOrEmpty(AP.SSID))
                    {
                        // An SSID that decodes to empty, for example when SSIDLength is 0, is
                        // never added.
                        apList.Add(AP);
                    }
                    else if (existingAP != null && string.IsNullOrEmpty(existingAP.Name) && !string.IsNullOrEmpty(AP.Name))
                    {
                        apList.Remove(existingAP);
                        apList.Add(AP);
                    }
                }
            }

            // Every entry left has a non-empty SSID, so after this loop every returned AP has a
            // non-empty Name.
            foreach (var localizedAP in apList)
            {
                if (string.IsNullOrEmpty(localizedAP.Name) && !string.IsNullOrEmpty(localizedAP.SSID))
                {
                    localizedAP.Name = localizedAP.SSID;
                }
            }

            return apList;
        }

        private static WifiAccessPoint ConvertToWifiAP(NativeWifi.Wlan.WlanAvailableNetwork network)
        {
            // A null or zero-length SSID buffer means there is no usable network name.
            byte[] ssid = network.dot11Ssid.SSID;
            if ((ssid == null) || ssid.Length <= 0)
            {
                return null;
            }

            bool isValidSSID = false;
            // The whole buffer is scanned, not just SSIDLength bytes; a buffer of only zero bytes
            // is rejected.
            for (int i = 0; i < ssid.Length; i++)
            {
                if (ssid[i] != 0)// there is a character that means the SSID is valid
                {
                    isValidSSID = true;
                    break;
                }
            }
            if (!isValidSSID)
            {
                return null;
            }

            string apSSID = ExtractSSID(network.dot11Ssid);
            string profileName = network.profileName;
            uint signalQuality = network.wlanSignalQuality;

            bool isSupported = true;
            // The initial value is overwritten in every supported case, and unsupported cases
            // return null.
            WifiSecurity apSecurity = WifiSecurity.WPA2PSK;
            switch (network.dot11DefaultAuthAlgorithm)
            {
                // Open authentication becomes WEP when the cipher is WEP; otherwise it becomes
                // None.
                case Dot11AuthAlgorithm.IEEE80211_Open:
                    if (network.dot11DefaultCipherAlgorithm == Dot11CipherAlgorithm.WEP)
                    {
                        apSecurity = WifiSecurity.WEP;
                    }
                    else
                    {
                        apSecurity = WifiSecurity.None;
                    }
                    break;
                case Dot11AuthAlgorithm.WPA_PSK:
                    apSecurity = WifiSecurity.WPAPSK;
                    break;
                case Dot11AuthAlgorithm.RSNA_PSK:
                    apSecurity = WifiSecurity.WPA2PSK;
                    break;
                // RSNA maps to None, the same security value as open networks.
                case Dot11AuthAlgorithm.RSNA:
                    apSecurity = WifiSecurity.None;
                    break;
                default:
                    // Any other authentication algorithm drops the network from
                    // ExtractAccessPoint's result.
                    isSupported = false;
                    break;
            }
            if (!isSupported)
            {
                return null;
            }

            // Unlike authentication, an unknown cipher does not reject the network; it is kept as
            // UnSupport.
            WifiEncryption apEncryption = WifiEncryption.AES;
            switch (network.dot11DefaultCipherAlgorithm)
            {
                case Dot11CipherAlgorithm.None:
                    apEncryption = WifiEncryption.None;
                    break;
                case Dot11CipherAlgorithm.WEP:
                    apEncryption = WifiEncryption.WEP;
                    break;
                case Dot11CipherAlgorithm.TKIP:
                    apEncryption = WifiEncryption.TKIP;
                    break;
                case Dot11CipherAlgorithm.CCMP:
                    apEncryption = WifiEncryption.AES;
                    break;
                default:
                    apEncryption = WifiEncryption.UnSupport;
                    break;
            }

            WifiAccessPoint AP = new WifiAccessPoint(apSSID, profileName, signalQuality, apSecurity, apEncryption, null, false, false, false);
            // Marks the AP connected only when the scan reports the Connected flag.
            if ((network.flags & WlanAvailableNetworkFlags.Connected) != 0)
            {
                AP.ConnectionStatus = ConnectivityState.CONNECTED;
            }

            return AP;
        }

        internal static string ExtractSSID(Dot11Ssid ssid)
        {
            // Only the first SSIDLength bytes are decoded. Example: a length of 4 over a 32-byte
            // buffer decodes 4 bytes, and invalid UTF-8 turns into replacement characters.
            return Encoding.UTF8.GetString(ssid.SSID, 0, (int)ssid.SSIDLength);
        }

        internal static ConnectivityState MappingState(WlanInterfaceState rawStates)
        {
            // States not listed below, as well as NotReady and AdHocNetworkFormed, yield UNKNOWN.
            ConnectivityState state = ConnectivityState.UNKNOWN;
            switch (rawStates)
            {
                case WlanInterfaceState.Connected:
                    state = ConnectivityState.CONNECTED;
                    break;
                case WlanInterfaceState.Disconnected:
                    state = ConnectivityState.DISCONNECTED;
                    break;
                case WlanInterfaceState.Disconnecting:
                    state = ConnectivityState.DISCONNECTING;
                    break;
                case WlanInterfaceState.Associating:
                case WlanInterfaceState.Discovering:
                case WlanInterfaceState.Authenticating:
                    state = ConnectivityState.CONNECTING;
                    break;
                case WlanInterfaceState.NotReady:
                case WlanInterfaceState.AdHocNetworkFormed:
                    state = ConnectivityState.UNKNOWN;
                    break;
            }
            return state;
        }

        internal static WifiAccessPoint GetAP(string tarSsid)
        {
            // A blank SSID returns null without querying NTManager.
            if (string.IsNullOrWhiteSpace(tarSsid))
            {
                return null;
            }

            var aps = NTManager.Instance.GetAllAccessPoints(false);
            if (aps == null)
            {
                return null;
            }

            // Returns the first access point whose SSID matches exactly, case included.
            return aps.FirstOrDefault(p => string.Equals(p.SSID, tarSsid));
        }
		internal static List<WifiAccessPoint> GetOrderedList(List<WifiAccessPoint> rawList)
        {
            if (rawList == null)
            {
                return null;
            }

            // OrderByDescending is stable, so APs of equal Strength keep their input order. The
            // result is a new list, and rawList is not reordered.
            var orderedList = rawList.OrderByDescending(e => e.Strength);

            if (orderedList == null)
            {
                return null;
            }

            return orderedList.ToList();
        }

    }
}
