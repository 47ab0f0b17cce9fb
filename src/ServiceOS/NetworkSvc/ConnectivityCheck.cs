/*
 * Tracks whether each wired and wireless adapter has a local link and Internet access, and tells
 * subscribers when a state changes. Changes arrive from network address and availability events,
 * WLAN connection notifications, a 5-second local timer and a 2-minute Internet timer. Every path
 * ends in EventCallback, which filters the notification, updates the per-interface state table and
 * the access-point list, raises NTStatusEvent, and starts a new Internet check when the combined
 * Internet state has changed. Background checks run on thread-pool tasks, and volatile flags stop
 * a second timer-driven check of the same kind from starting while one is still running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Timers;
using NativeWifi;
using BrinoZo;
using static utilities.Utils;
using static NativeWifi.Wlan;
using static NativeWifi.WlanClient;

namespace ServiceOS.NetworkSvc
{
    internal class ConnectivityCheck
    {
        /// <summary>
        /// Keyed first by NIC type, then by normalized interface GUID. Init creates both the WIRED
        /// and WIRELESS inner dictionaries, and later code indexes them directly, so any other NIC
        /// type throws a KeyNotFoundException.
        /// </summary>
        private ConcurrentDictionary<NICType, ConcurrentDictionary<string, ConnectionStatus>> _deviceConnectionStates = new ConcurrentDictionary<NICType, ConcurrentDictionary<string, ConnectionStatus>>();
        /// <summary>
        /// Per normalized interface GUID, the WLAN notifications cached for that interface.
        /// IsPreNotifyDataEOF empties the list on each ConnectionComplete, so it holds only the
        /// notifications since the last one.
        /// </summary>
        private ConcurrentDictionary<string, List<WifiNotificationData>> _notifyDataCache = new ConcurrentDictionary<string, List<WifiNotificationData>>();
        /// <summary>
        /// Lower-cased SSID mapped to the status that UpdateAPConnectionState last wrote for that
        /// access point.
        /// </summary>
        private ConcurrentDictionary<string, ConnectivityState> _apConnectionStates = new ConcurrentDictionary<string, ConnectivityState>();
        private static object _lock = new object();
        private static ConnectivityCheck _instance = null;
        /// <summary>
        /// Receives each StatusNotificationData that passes shouldFilter and is not dropped as an
        /// auto-reconnecting unknown wireless state.
        /// </summary>
        private event NTManager.NTStatusEventHandler NTStatusEvent;

        private Timer _localTimer = null;
        private Timer _internetTimer = null;
        private const int LocalCheckInterval = 5000; //5 seconds
        private const int InternetCheckInterval = 120000; //2 mins
        /// <summary>
        /// Set before a wired local check starts and cleared in its continuation. The continuation
        /// runs whether the check succeeds or throws, so the flag cannot stay set.
        /// </summary>
        private volatile bool _isWiredLocalChecking = false;
        private volatile bool _isWiredInternetChecking = false;
        private volatile bool _isWirelessInternetChecking = false;

        internal ConcurrentDictionary<NICType, ConcurrentDictionary<string, ConnectionStatus>> DeviceConnectionStates => _deviceConnectionStates;
        internal ConcurrentDictionary<string, ConnectivityState> APConnectionStates => _apConnectionStates;

        /// <summary>
        /// Double-checked lock: Init runs inside the lock before the instance is published, so the
        /// state dictionaries exist before any caller uses them. Init starts the first checks and
        /// the timers.
        /// </summary>
        internal static ConnectivityCheck Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            ConnectivityCheck instance = new ConnectivityCheck();
                            instance.Init();
                            _instance = instance;
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Stops both timers and passes the same two handlers that Init gave to Wired.Init over to
        /// Wired.Exit, running the three steps in parallel. The singleton itself is left in place.
        /// </summary>
        internal void Dispose()
        {
            Parallel.Invoke(() =>
            {
                DisposeTimer(ref _localTimer, OnLocalNetTimerTick);
            }, () =>
            {
                DisposeTimer(ref _internetTimer, OnInternetTimerTick);
            }, () =>
            {
                Wired.Exit(NetworkAddressChangedEvent, NetworkAvailabilityChangedEvent);
            });
        }

        /// <summary>
        /// A null callback is ignored. Subscribers receive every status notification that
        /// EventCallback forwards.
        /// </summary>
        internal void RegisterStatusNotificationEvent(NTManager.NTStatusEventHandler cb)
        {
            if (cb != null)
            {
                NTStatusEvent += cb;
            }
        }

        internal void UnRegisterStatusNotificationEvent(NTManager.NTStatusEventHandler cb)
        {
            if (cb != null)
            {
                NTStatusEvent -= cb;
            }
        }

        /// <summary>
        /// Starts the wired check before the wireless check. Each one is gated by its own flag, so
        /// either may be skipped while an earlier run is still in progress.
        /// </summary>
        internal void CheckInternetConnectivity(NotificationSource source = NotificationSource.AutoConnect)
        {
            CheckWiredInternetConnectivity(source);
            CheckWirelessInternetConnectivity(source);
        }

        /// <summary>
        /// The wireless local check runs only for a Manual source. Timer, init and network events
        /// refresh only the wired side here, so wireless local state otherwise comes from WLAN
        /// notifications.
        /// </summary>
        internal void CheckLocalConnectivity(NotificationSource source)
        {
            if (_isWiredLocalChecking == false)
            {
                _isWiredLocalChecking = true;
                Task.Run(() => WiredLocalCheck(source))
                    .ContinueWith((tsk) => _isWiredLocalChecking = false);
            }
            if (source == NotificationSource.Manual)
            {
                Task.Run(() => WirelessLocalCheck(source));
            }
        }

        /// <summary>
        /// Picks the best local state across all interfaces of one NIC type, in this order:
        /// CONNECTED, CONNECTING, DISCONNECTING, then DISCONNECTED only if every entry is
        /// DISCONNECTED, otherwise UNKNOWN. Example: [DISCONNECTED, UNKNOWN] gives UNKNOWN. An
        /// empty list gives DISCONNECTED, because All is true on an empty sequence.
        /// </summary>
        private ConnectivityState MappingLocalStatus(List<ConnectionStatus> statesList)
        {
            if (statesList.Any(e => e.Local == ConnectivityState.CONNECTED))
            {
                return ConnectivityState.CONNECTED;
            }

            if (statesList.Any(e => e.Local == ConnectivityState.CONNECTING))
            {
                return ConnectivityState.CONNECTING;
            }

            if (statesList.Any(e => e.Local == ConnectivityState.DISCONNECTING))
            {
                return ConnectivityState.DISCONNECTING;
            }

            if (statesList.All(e => e.Local == ConnectivityState.DISCONNECTED))
            {
                return ConnectivityState.DISCONNECTED;
            }

            return ConnectivityState.UNKNOWN;
        }

        /// <summary>
        /// Same priority scheme as MappingLocalStatus, with PORTAL placed between CONNECTING and
        /// DISCONNECTING. Example: [PORTAL, DISCONNECTED] gives PORTAL, and [CONNECTED, PORTAL]
        /// gives CONNECTED.
        /// </summary>
        private ConnectivityState MappingInternetStatus(List<ConnectionStatus> statesList)
        {
            if (statesList.Any(e => e.Internet == ConnectivityState.CONNECTED))
            {
                return ConnectivityState.CONNECTED;
            }

            if (statesList.Any(e => e.Internet == ConnectivityState.CONNECTING))
            {
                return ConnectivityState.CONNECTING;
            }

            if (statesList.Any(e => e.Internet == ConnectivityState.PORTAL))
            {
                return ConnectivityState.PORTAL;
            }

            if (statesList.Any(e => e.Internet == ConnectivityState.DISCONNECTING))
            {
                return ConnectivityState.DISCONNECTING;
            }

            if (statesList.All(e => e.Internet == ConnectivityState.DISCONNECTED))
            {
                return ConnectivityState.DISCONNECTED;
            }
            return ConnectivityState.UNKNOWN;
        }

        /// <summary>
        /// Returns DISCONNECTED when the NIC type has no table, and also for any status type other
        /// than Local or Internet.
        /// </summary>
        public ConnectivityState GetConnectionState(NICType type, NTStatusType statusType)
        {
            var connStates = DeviceConnectionStates;
            if(connStates.ContainsKey(type))
            {
                switch (statusType)
                {
                    case NTStatusType.Local:
                        return MappingLocalStatus(connStates[type].Values.ToList());
                    case NTStatusType.Internet:
                        return MappingInternetStatus(connStates[type].Values.ToList());
                }
            }
            return ConnectivityState.DISCONNECTED;
        }

        /// <summary>
        /// Every state change runs through this method, from timer checks, network events and WLAN
        /// notifications alike.
        /// </summary>
        internal void EventCallback(StatusNotificationData data)
        {
            if (data == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(data.InterfaceGuid))
            {
                return;
            }
            
            // Wireless DISCONNECTED, DISCONNECTING and UNKNOWN notifications are dropped until the
            // Wi-Fi configuration has finished loading.
            if (shouldFilter(data))
            {
                return;
            }
            // The combined Internet state is read before the table is updated, so that it can be
            // compared with the value after the update.
            ConnectivityState currStatus = GetConnectionState(data.ConnectionType, NTStatusType.Internet);
            // The GUID is normalized before it is stored, so these keys match the ones the check
            // methods build with NormalizeGuidString.
            data.InterfaceGuid = NTHelper.NormalizeGuidString(data.InterfaceGuid);
            UpdateDeviceConnectionStates(data);
            switch (data.StatusType)
            {
                case NTStatusType.Local:
                    switch (data.ConnectionType)
                    {
                        case NICType.WIRED:
                            break;
                        case NICType.WIRELESS:
                            if (data.ConnectionStatus == ConnectivityState.CONNECTED)
                            {
                                NTManager.Instance.AbortAutoNTConfig();
                            }
                            if (!data.IsConnected)
                            {
                                NTManager.Instance.RemoveFailedConnAP(data.SSID);
                            }
                            else
                            {
                                WirelessHelper.RemoveHiddenAP(data.SSID);
                            }
                            // An unknown state for an SSID that is auto-reconnecting returns here.
                            // The table has already been updated, but subscribers are not told and
                            // no Internet re-check is started.
                            if (data.IsUnknown && WirelessHelper.IsAutoReConnecting(data.SSID))
                            {
                                return;
                            }
                            break;
                    }
                    break;
            }
            
            // The notification is logged only when there is at least one subscriber. The SSID
            // passes through the log helper first, and "NA" is written when that returns null.
            if (NTStatusEvent != null)
            {
                string ssidName = Log.ObfuscateAPname(data.SSID);
                Log.Info($"NOTIFY:Network_State:{data.ConnectionType}:{data.StatusType}:{data.ConnectionStatus}:{ssidName ?? "NA"}");
                NTStatusEvent?.Invoke(data);
            }
            
            // A change in the combined Internet state for this NIC type starts both Internet
            // checks. Example: a wireless adapter's Local state goes to DISCONNECTED, so
            // UpdateDeviceConnectionStates sets its Internet state to UNKNOWN. If that was the
            // only CONNECTED entry, the combined state changes and a re-check starts.
            if (currStatus != GetConnectionState(data.ConnectionType, NTStatusType.Internet))
            {
                CheckInternetConnectivity(NotificationSource.AutoConnect);
            }
        }

        /// <summary>
        /// Turns native WLAN ACM and MSM notifications into wireless Local notifications.
        /// Notifications for interfaces that NTManager does not list are ignored.
        /// </summary>
        internal void OnWlanConnectionNotification(WlanNotificationData notifyData, WlanConnectionNotificationData connNotifyData)
        {
            WlanInterface wlanInterface = GetWirelessInterface(notifyData.interfaceGuid);
            if (wlanInterface == null)
            {
                return;
            }

            WifiNotificationData wlanData = null;
            string ssid = connNotifyData.profileName;
            string interfaceGUID = NTHelper.NormalizeGuidString(notifyData.interfaceGuid.ToString());
            switch ((WlanNotificationSource)notifyData.notificationSource)
            {
                case WlanNotificationSource.ACM:
                    switch ((WlanNotificationCodeAcm)notifyData.notificationCode)
                    {
                        // The first ConnectionStart for an interface always raises CONNECTING,
                        // because object.Equals(null, data) is false. A ConnectionStart equal to
                        // the last cached entry is cached again without raising anything.
                        case WlanNotificationCodeAcm.ConnectionStart:
                            {
                                wlanData = new WifiNotificationData(WifiConnectStatus.Connecting, ssid, interfaceGUID);
                                if(IsSameAsPreNotifyData(wlanData) == false)
                                {
                                    wlanData.EOF = false;
                                    EventCallback(new StatusNotificationData(NICType.WIRELESS, NTStatusType.Local, ConnectivityState.CONNECTING, interfaceGUID, NotificationSource.NativeWifi, ssid));
                                }
                            }
                            break;
                        case WlanNotificationCodeAcm.ConnectionAttemptFail:
                            wlanData = new WifiNotificationData(WifiConnectStatus.FailedConnected, ssid, interfaceGUID);
                            break;
                        case WlanNotificationCodeAcm.Disconnected:
                            wlanData = new WifiNotificationData(WifiConnectStatus.Disconnected, ssid, interfaceGUID);
                            break;
                        // IsPreNotifyDataEOF empties this interface's cache. It returns false only
                        // when a previous entry exists and that entry either has a different or
                        // null SSID or is not marked EOF. In that case, the previous entry is
                        // converted to a final state and reported.
                        case WlanNotificationCodeAcm.ConnectionComplete:
                            {
                                WifiNotificationData preData = null;
                                if (!IsPreNotifyDataEOF(interfaceGUID, ssid, out preData))
                                {
                                    wlanData = preData;
                                    // Setting EOF and re-caching this same entry below leaves a
                                    // single EOF entry for this SSID. A repeated
                                    // ConnectionComplete for the same SSID then finds it and
                                    // reports nothing.
                                    wlanData.EOF = true;
                                    ConnectivityState state = NTHelper.ConverToFinalState(wlanData.stat);
                                    // An UNKNOWN final state starts a background auto-reconnect
                                    // for a hidden AP with this SSID, if WirelessHelper has one.
                                    // The UNKNOWN state is still reported below.
                                    if(state == ConnectivityState.UNKNOWN)
                                    {
                                        Task.Run(() => 
                                        {
                                            WifiAccessPoint hiddenAP = WirelessHelper.GetHiddenAP(ssid);
                                            hiddenAP?.AutoReconnect();
                                        });
                                    }
                                    else if(state != ConnectivityState.CONNECTED && state != ConnectivityState.DISCONNECTED)
                                    {
                                        // A state that is neither CONNECTED nor DISCONNECTED is
                                        // replaced by the interface status that NTManager reports.
                                        state = NTManager.Instance.GetInterfaceGuidStatus(notifyData.interfaceGuid.ToString());
                                    }
                                    EventCallback(new StatusNotificationData(NICType.WIRELESS, NTStatusType.Local, state, interfaceGUID, NotificationSource.NativeWifi, wlanData.SSID));
                                }
                            }
                            break;
                        default:
                            break;
                    }
                    break;
                // MSM Connected and Disconnected only add entries to the cache. The next ACM
                // ConnectionComplete reports the last of these entries, so MSM events set the
                // state that gets reported.
                case WlanNotificationSource.MSM:
                    //Windows doesn't provide any info for connecting event, use msm event to get correct event sequence
                    switch ((WlanNotificationCodeMsm)notifyData.notificationCode)
                    {
                        case WlanNotificationCodeMsm.Connected:
                            wlanData = new WifiNotificationData(WifiConnectStatus.Connected, ssid, interfaceGUID);
                            break;
                        case WlanNotificationCodeMsm.Disconnected:
                            wlanData = new WifiNotificationData(WifiConnectStatus.Disconnected, ssid, interfaceGUID);
                            break;
                        default:
                            break;
                    }
                    break;
            }
            //Notification cache will be changed in diferent treads
            UpdateNotifyDataCache(wlanData);

            switch (wlanData?.stat)
            {
                case WifiConnectStatus.Disconnected:
                    WirelessHelper.DeleteProfile(wlanInterface, connNotifyData.profileName);
                    break;
                default:
                    break;
            }           
        }

        /// <summary>
        /// Reads the SSID and state of each WLAN interface and applies them to the available-AP
        /// list, which resets every other AP. Interfaces with a blank SSID, or whose SSID cannot be
        /// read, are left out. When two interfaces report the same SSID, the last one wins.
        /// </summary>
        internal void UpdateStatusInAPList()
        {
            try
            {
                WlanInterface[] wlanInterfaces = NTManager.Instance.WirelessInterfaces;
                if (wlanInterfaces == null || wlanInterfaces.Count() <= 0)
                {
                    return;
                }
                Dictionary<string, ConnectivityState> updatedSSIDs = new Dictionary<string, ConnectivityState>();
                foreach (WlanInterface wlanIface in wlanInterfaces)
                {
                    ConnectivityState state = WirelessHelper.MappingState(wlanIface.InterfaceState);
                    string ssid = string.Empty;
                    try
                    {
                        ssid = WirelessHelper.ExtractSSID(wlanIface.CurrentConnection.wlanAssociationAttributes.dot11Ssid);
                        if (string.IsNullOrWhiteSpace(ssid))
                        {
                            continue;
                        }
                        updatedSSIDs[ssid] = state;
                    }
                    catch (Exception e)
                    {
                        Log.Error($"WirelessLocalCheck ({state} - {wlanIface.InterfaceGuid.ToString()}) Exception when getting ssid from interface: {e.ToString()}");
                    }
                }
                UpdateAPConnectionState(updatedSSIDs);
            }
            catch (Exception e)
            {
                Log.Fatal("Exception raises up when calling WirelessLocalCheck: " + e);
            }
        }

        /// <summary>
        /// For each available AP: an SSID that is in the map takes its state from the map, with
        /// DISCONNECTING shown as CONNECTING. An SSID that is not in the map is set to
        /// DISCONNECTED, and NoSelConnected is cleared, only when resetOthers is true. Every AP's
        /// resulting status is then recorded under its lower-cased SSID. A null map changes
        /// nothing.
        /// </summary>
        internal void UpdateAPConnectionState(Dictionary<string, ConnectivityState> updatedSSIDs, bool resetOthers = true)
        {
            if(updatedSSIDs != null)
            {
                NTManager.Instance.AvailableAPs?.ForEach(wifi =>
                {
                    // The map lookup uses the dictionary's default comparer, so it is
                    // case-sensitive, even though the SSID is stored lower-cased below.
                    if (!updatedSSIDs.ContainsKey(wifi.SSID))
                    {
                        if (resetOthers)
                        {
                            wifi.ConnectionStatus = ConnectivityState.DISCONNECTED;
                            wifi.NoSelConnected = false;
                        }
                    }
                    else
                    {
                        ConnectivityState state = updatedSSIDs[wifi.SSID];
                        if (state == ConnectivityState.DISCONNECTING)
                        {
                            wifi.ConnectionStatus = ConnectivityState.CONNECTING;
                        }
                        else
                        {
                            wifi.ConnectionStatus = state;
                        }

                    }
                    _apConnectionStates[wifi.SSID.ToLower()] = wifi.ConnectionStatus;
                });
            }
        }

        /// <summary>
        /// The flag prevents overlapping timer-driven checks. A Manual source starts an extra check
        /// that ignores the flag, so two checks can run at once.
        /// </summary>
        private void CheckWiredInternetConnectivity(NotificationSource source = NotificationSource.AutoConnect)
        {
            //timer is trigger periodically, check wired for timer
            if (_isWiredInternetChecking == false)
            {
                _isWiredInternetChecking = true;
                Task.Run(() => { WiredInternetCheck(); })
                    .ContinueWith((tsk) => _isWiredInternetChecking = false);
            }
            if (source == NotificationSource.Manual)
            {
                Task.Run(() => { WiredInternetCheck(); });
            }
        }

        /// <summary>
        /// Same flag-and-manual scheme as the wired version, using the wireless flag.
        /// </summary>
        private void CheckWirelessInternetConnectivity(NotificationSource source = NotificationSource.AutoConnect)
        {
            //timer is trigger periodically, check wireless for atuoconnect
            if (_isWirelessInternetChecking == false)
            {
                _isWirelessInternetChecking = true;
                Task.Run(() => { WirelessInternetCheck(); })
                    .ContinueWith((tsk) => _isWirelessInternetChecking = false);
            }
            if (source == NotificationSource.Manual)
            {
                Task.Run(() => { WirelessInternetCheck(); });
            }
        }

        /// <summary>
        /// Adds an entry for an interface that is new. A Local update resets Internet to UNKNOWN
        /// when IsConnected is false, and moves an UNKNOWN Internet state to CONNECTING when it is
        /// true. A wireless Local update also updates that SSID in the AP list and resets every
        /// other AP. Exceptions, including those from an unknown NIC type, are logged and not
        /// rethrown.
        /// </summary>
        private void UpdateDeviceConnectionStates(StatusNotificationData data)
        {
            try
            {
                if (!_deviceConnectionStates[data.ConnectionType].ContainsKey(data.InterfaceGuid))
                {
                    _deviceConnectionStates[data.ConnectionType].TryAdd(data.InterfaceGuid, new ConnectionStatus());
                }
                switch (data.StatusType)
                {
                    case NTStatusType.Local:
                        _deviceConnectionStates[data.ConnectionType][data.InterfaceGuid].Local = data.ConnectionStatus;
                        if (!data.IsConnected)
                        {
                            _deviceConnectionStates[data.ConnectionType][data.InterfaceGuid].Internet = ConnectivityState.UNKNOWN;
                        }
                        else if(_deviceConnectionStates[data.ConnectionType][data.InterfaceGuid].Internet == ConnectivityState.UNKNOWN)
                        {
                            _deviceConnectionStates[data.ConnectionType][data.InterfaceGuid].Internet = ConnectivityState.CONNECTING;
                        }
                        if (data.ConnectionType == NICType.WIRELESS)
                        {
                            Dictionary<string, ConnectivityState> updatedSSIDs = new Dictionary<string, ConnectivityState>();
                            updatedSSIDs[data.SSID] = data.ConnectionStatus;
                            UpdateAPConnectionState(updatedSSIDs);
                        }
                        break;
                    case NTStatusType.Internet:
                        _deviceConnectionStates[data.ConnectionType][data.InterfaceGuid].Internet = data.ConnectionStatus;
                        break;
                }
            }
            catch (Exception e)
            {
                Log.Error("UpdateDeviceConnectionStates exception, " + e.ToString());
            }
        }

        /// <summary>
        /// Clears all cached interfaces of one type without sending any notification.
        /// </summary>
        private void ResetDeviceConnectionStates(NICType type)
        {
            _deviceConnectionStates[type]?.Clear();
        }

        /// <summary>
        /// Compares the notification with the last cached entry for the same normalized GUID, using
        /// object.Equals.
        /// </summary>
        private bool IsSameAsPreNotifyData(WifiNotificationData currentData)
        {
            string guid = NTHelper.NormalizeGuidString(currentData.interfaceGUID.ToString());
            WifiNotificationData lastData = _notifyDataCache.ContainsKey(guid) ? _notifyDataCache[guid]?.LastOrDefault() : null;
            return object.Equals(lastData, currentData);
        }

        private bool IsPreNotifyDataEOF(string guid, string ssid, out WifiNotificationData lastData)
        {
            bool result = false;
            guid = NTHelper.NormalizeGuidString(guid);
            // The cached list is cleared even when the method returns true, so every
            // ConnectionComplete starts a new notification sequence.
            _notifyDataCache.TryGetValue(guid, out List<WifiNotificationData> cached);
            lastData = cached?.LastOrDefault();
            //clear cache
            cached?.Clear();
            if (lastData == null ||
                (lastData != null && lastData.SSID != null && ssid != null && string.Equals(lastData.SSID, ssid, StringComparison.OrdinalIgnoreCase) && lastData.EOF))
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Appends to an existing list or creates a new one. A null notification is ignored.
        /// </summary>
        private void UpdateNotifyDataCache(WifiNotificationData data)
        {
            if (_notifyDataCache != null && data != null)
            {
                string interfaceGUID = NTHelper.NormalizeGuidString(data.interfaceGUID);
                if (_notifyDataCache.ContainsKey(interfaceGUID))
                {
                    _notifyDataCache[interfaceGUID].Add(data);
                    return;
                }
                _notifyDataCache[interfaceGUID] = new List<WifiNotificationData>() { data };
            }
        }

        /// <summary>
        /// Matches interface GUID strings without regard to case. An exception while reading any
        /// one interface ends the search and returns null.
        /// </summary>
        private WlanInterface GetWirelessInterface(Guid interfaceGuid)
        {
            try
            {
                WlanInterface[] wlanInterfaces = NTManager.Instance.WirelessInterfaces;
                if(wlanInterfaces == null || wlanInterfaces.Length == 0)
                {
                    return null;
                }
                foreach (WlanInterface wlanIface in wlanInterfaces)
                {
                    try
                    {
                        if (string.Equals(wlanIface.InterfaceGuid.ToString(), interfaceGuid.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            return wlanIface;
                        }
                    }
                    catch (Exception)
                    {
                        Log.Error("Failed to retrieve Wifi networks.");
                        return null;
                    }
                }
            }
            catch (Exception)
            {
                Log.Error("Failed to GetFirstScanableWirelessInterface.");
            }
            return null;
        }

        /// <summary>
        /// The timer is passed by ref so that the field itself is set to null. The handler is
        /// removed before Dispose so that no more ticks reach this object.
        /// </summary>
        private void DisposeTimer(ref Timer timer, ElapsedEventHandler handler)
        {
            if(timer != null)
            {
                timer.Stop();
                timer.Elapsed -= handler;
                timer.Dispose();
                timer = null;
            }
        }

        /// <summary>
        /// Any existing timer is disposed first, so calling this again does not leave two timers
        /// running. AutoReset makes the tick repeat. System.Timers raises Elapsed on thread-pool
        /// threads, so ticks can overlap with checks that are still running, which is why the
        /// checking flags are needed.
        /// </summary>
        private void InitTimer(ref Timer timer, int interval, ElapsedEventHandler handler)
        {
            DisposeTimer(ref timer, handler);
            timer = new Timer();
            timer.Interval = interval;
            timer.AutoReset = true;
            timer.Elapsed += handler;
            timer.Start();
        }

        /// <summary>
        /// Both inner dictionaries must exist before the first check runs, because
        /// UpdateDeviceConnectionStates and the check methods index them without checking. The
        /// first checks run on a background task so that Instance returns without waiting for the
        /// network probes.
        /// </summary>
        private void Init()
        {
            _deviceConnectionStates[NICType.WIRED] = new ConcurrentDictionary<string, ConnectionStatus>();
            _deviceConnectionStates[NICType.WIRELESS] = new ConcurrentDictionary<string, ConnectionStatus>();
            Wired.Init(NetworkAddressChangedEvent, NetworkAvailabilityChangedEvent);
            Task.Run(() =>
            {
                CheckLocalConnectivity(NotificationSource.Init);
                CheckInternetConnectivity(NotificationSource.AutoConnect);
            });
            InitNTObserverTimer();
        }

        private void InitNTObserverTimer()
        {
            Parallel.Invoke(() =>
            {
                InitTimer(ref _localTimer, LocalCheckInterval, OnLocalNetTimerTick);
            }, () =>
            {
                InitTimer(ref _internetTimer, InternetCheckInterval, OnInternetTimerTick);
            });
        }

        private void OnInternetTimerTick(object sender, ElapsedEventArgs e)
        {
            CheckInternetConnectivity(NotificationSource.AutoConnect);
        }

        private void OnLocalNetTimerTick(object sender, ElapsedEventArgs e)
        {
            CheckLocalConnectivity(NotificationSource.Timer);
        }

        /// <summary>
        /// Raises the address-changed event for subscribers that registered through
        /// RegisterNTNetworkAddressEvent.
        /// </summary>
        protected virtual void OnNTNetworkAddressChanged(EventArgs e)
        {
            NTNetworkAddressChangedEvent?.Invoke(this, e);
        }

        private event EventHandler NTNetworkAddressChangedEvent;

        internal void RegisterNTNetworkAddressEvent(EventHandler handler)
        {
            if (handler != null)
            {
                NTNetworkAddressChangedEvent += handler;
            }
        }

        internal void UnRegisterNTNetworkAddressEvent(EventHandler handler)
        {
            if(handler != null)
            {
                this.NTNetworkAddressChangedEvent -=  handler;
            }
        }

        /// <summary>
        /// Blocks on the list of connected wireless devices. Hidden networks are not in this list.
        /// </summary>
        private void WirelessInternetCheck()
        {
            try
            {
                List<NICDevice> allConnectedWireless = NTManager.Instance.GetAllConnectedWireless().Result;
                //hidden wlan is not in allConnectedWireless list
                //timer is trigger periodically, check wireless for atuoconnect
                if (allConnectedWireless == null || allConnectedWireless.Count == 0)
                {
                    // When no wireless device is connected, each cached interface whose Local
                    // state is DISCONNECTED but whose Internet state is not receives an Internet
                    // DISCONNECTED notification.
                    foreach (string interfaceId in _deviceConnectionStates[NICType.WIRELESS].Where(x => x.Value.Local == ConnectivityState.DISCONNECTED && x.Value.Internet != ConnectivityState.DISCONNECTED).Select(x => x.Key))
                    {
                        EventCallback(new StatusNotificationData(NICType.WIRELESS, NTStatusType.Internet, ConnectivityState.DISCONNECTED, interfaceId, NotificationSource.Timer, null));
                    }
                    return;
                }
                foreach (NICDevice device in allConnectedWireless)
                {
                    List<string> accessTestResults = new List<string>();
                    InternetState state;
                    ConnectivityState con = NTFacility.canAccessInternet(out state, device?.IP, accessTestResults) ? ConnectivityState.CONNECTED : ConnectivityState.DISCONNECTED;
                    if(con == ConnectivityState.DISCONNECTED && state == InternetState.PORTAL)
                    {
                        con = ConnectivityState.PORTAL;
                    }
                    string wifi = NTManager.Instance.GetAssociatedAP(device.WirelessInterface, true);
                    ConcurrentDictionary<string, ConnectionStatus> states = _deviceConnectionStates[NICType.WIRELESS];
                    string guid = NTHelper.NormalizeGuidString(device.Interface.Id);
                    // A notification is sent for a new interface, for a changed result, or
                    // whenever the probe returns an InternetState other than the default, even if
                    // the result has not changed.
                    if (!states.ContainsKey(guid) || states[guid].Internet != con || state != default(InternetState))
                    {
                        //we only need log error result when current status is not connected, in case of we can't get error when reconnecting sequence is to remove profile, delete profile, connecting failed(portal) and disconnected(cable)
                        accessTestResults.ForEach(log => Log.Warning(log));
                        // A new adapter has no entry yet; EventCallback adds it.
                        if (states.TryGetValue(guid, out ConnectionStatus status))
                        {
                            // The new value is written before EventCallback runs. EventCallback's
                            // before-and-after comparison therefore sees no change for an existing
                            // adapter and does not start another Internet check.
                            status.Internet = con;
                        }
                        EventCallback(new StatusNotificationData(NICType.WIRELESS, NTStatusType.Internet, con, guid, NotificationSource.Timer, wifi));
                    }
                }
            }
            catch (Exception e)
            {
                Log.Fatal("Exception raises up when calling WirelessInternetCheck: " + e);
            }
        }

        /// <summary>
        /// Blocks on the connected wired devices and probes each one. It notifies only for a new
        /// interface or a changed result. When there are no wired devices, it returns without
        /// changing the table.
        /// </summary>
        private void WiredInternetCheck()
        {
            try
            {
                List<NICDevice> wiredNetworks = NTManager.Instance.GetAllConnectedWired().Result;
                if (wiredNetworks == null || wiredNetworks.Count == 0)
                {
                    return;
                }
                foreach (NICDevice nic in wiredNetworks)
                {
                    List<string> accessTestResults = new List<string>();
                    InternetState state;
                    ConnectivityState con = NTFacility.canAccessInternet(out state, nic?.IP, accessTestResults) ? ConnectivityState.CONNECTED : ConnectivityState.DISCONNECTED;
                    if (con == ConnectivityState.DISCONNECTED && state == InternetState.PORTAL)
                    {
                        // A failed probe that reports a captive portal is stored as PORTAL rather
                        // than DISCONNECTED.
                        con = ConnectivityState.PORTAL;
                    }
                    ConcurrentDictionary<string, ConnectionStatus> states = _deviceConnectionStates[NICType.WIRED];
                    string guid = NTHelper.NormalizeGuidString(nic.Interface.Id);
                    if (!states.ContainsKey(guid) || states[guid].Internet != con)
                    {
                        accessTestResults.ForEach(log => Log.Warning(log));
                        // A new adapter has no entry yet; EventCallback adds it.
                        if (states.TryGetValue(guid, out ConnectionStatus status))
                        {
                            status.Internet = con;
                        }
                        EventCallback(new StatusNotificationData(NICType.WIRED, NTStatusType.Internet, con, guid, NotificationSource.Timer, ""));
                    }
                }
            }
            catch (Exception e)
            {
                Log.Fatal("Exception raises up when calling WiredInternetCheck: " + e);
            }
        }

        /// <summary>
        /// Returns true only for a wireless DISCONNECTED, DISCONNECTING or UNKNOWN notification
        /// that arrives before the Wi-Fi configuration has loaded. Wired notifications always pass.
        /// </summary>
        private bool shouldFilter(StatusNotificationData data)
        {
            bool result = false;
            if (data.ConnectionType == NICType.WIRELESS)
            {
                if (NTManager.Instance.IsLoadWifiConfigCompleted)
                {
                    result = false;
                }
                else if (ConnectivityState.DISCONNECTED == data.ConnectionStatus || ConnectivityState.DISCONNECTING == data.ConnectionStatus || ConnectivityState.UNKNOWN == data.ConnectionStatus)
                {
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// When there are no WLAN interfaces, the wireless table is cleared without sending any
        /// notification.
        /// </summary>
        internal void WirelessLocalCheck(NotificationSource source)
        {
            try
            {
                NTManager.Instance.GetConnectionState(NICType.WIRELESS, NTStatusType.Local);
                WlanInterface[] wlanInterfaces = NTManager.Instance.WirelessInterfaces;
                if (wlanInterfaces == null || wlanInterfaces.Count() <= 0)
                {
                    ResetDeviceConnectionStates(NICType.WIRELESS);
                    return;
                }
                Dictionary<string, ConnectivityState> updatedSSIDs = new Dictionary<string, ConnectivityState>();
                foreach (WlanInterface wlanIface in wlanInterfaces)
                {
                    ConnectivityState state = WirelessHelper.MappingState(wlanIface.InterfaceState);
                    string ssid = string.Empty;
                    try
                    {
                        ssid = WirelessHelper.ExtractSSID(wlanIface.CurrentConnection.wlanAssociationAttributes.dot11Ssid);
                        // The continue skips the rest of the loop body, so an interface with a
                        // blank SSID gets no notification. If reading the SSID throws, ssid stays
                        // empty and the interface is still reported.
                        if (string.IsNullOrWhiteSpace(ssid))
                        {
                            continue;
                        }
                        updatedSSIDs[ssid] = state;
                        // The map grows as the loop runs, and each call resets the APs that are
                        // not yet in it.
                        UpdateAPConnectionState(updatedSSIDs);
                    }
                    catch (Exception e)
                    {
                        Log.Error($"WirelessLocalCheck ({state} - {wlanIface.InterfaceGuid.ToString()}) Exception when getting ssid from interface: {e.ToString()}");
                    }

                    System.Net.NetworkInformation.NetworkInterface nic = wlanIface.NetworkInterface;
                    ConcurrentDictionary<string, ConnectionStatus> states = _deviceConnectionStates[NICType.WIRELESS];
                    string guid = NTHelper.NormalizeGuidString(nic.Id);
                    Log.Debug($"WirelessLocalCheck - ({wlanIface.InterfaceDescription} - current: {state} - cache: {(states == null || !states.ContainsKey(guid) ? string.Empty : states[guid].Local.ToString())})");
                    // Sent on every run, not only when the state changes. A CONNECTED interface
                    // also starts the gated wireless Internet check.
                    EventCallback(new StatusNotificationData(NICType.WIRELESS, NTStatusType.Local, state, guid, source, ssid));
                    if (ConnectivityState.CONNECTED == state)
                    {
                        CheckWirelessInternetConnectivity(NotificationSource.AutoConnect);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Fatal("Exception raises up when calling WirelessLocalCheck: " + e);
            }
        }

        /// <summary>
        /// Blocks on the wired device list, and compares each device's link state with the cached
        /// Local state.
        /// </summary>
        private void WiredLocalCheck(NotificationSource source)
        {
            try
            {
                List<NICDevice> nics = NTManager.Instance.GetWiredDevices().Result;
                //when nics is empty also need send notify event
                if (nics == null || nics.Count == 0)
                {
                    // With no wired devices, a single DISCONNECTED notification is sent, for the
                    // first cached interface, before the wired table is cleared.
                    foreach (var item in _deviceConnectionStates[NICType.WIRED])
                    {
                        EventCallback(new StatusNotificationData(NICType.WIRED, NTStatusType.Local, ConnectivityState.DISCONNECTED, item.Key, source, ""));
                        break;
                    }
                    ResetDeviceConnectionStates(NICType.WIRED);
                    return;
                }
                foreach (NICDevice nic in nics)
                {
                    ConnectivityState con = ConnectivityState.DISCONNECTED;
                    NetworkInterface netIface = nic.Interface;

                    if (NTHelper.IsWiredConnected(nic))
                    {
                        con = ConnectivityState.CONNECTED;
                    }
                    ConcurrentDictionary<string, ConnectionStatus> states = _deviceConnectionStates[NICType.WIRED];
                    string guid = NTHelper.NormalizeGuidString(netIface.Id);
                    if (!states.ContainsKey(guid) || states[guid].Local != con)
                    {
                        EventCallback(new StatusNotificationData(NICType.WIRED, NTStatusType.Local, con, guid, source, ""));
                    }

                    if (ConnectivityState.CONNECTED == con)
                    {
                        // Gated by the wired Internet flag, so with several connected adapters
                        // only one check starts while another is running.
                        CheckWiredInternetConnectivity(NotificationSource.AutoConnect);
                    }
                }
                ConcurrentDictionary<string, ConnectionStatus> wiredStates = _deviceConnectionStates[NICType.WIRED];
                //if wired connection cahce has extra one which disappear in new network device list, notify this networkdevice DISCONNECTED
                foreach (string id in new List<string>(wiredStates.Keys))
                {
                    if (nics.Find(delegate (NICDevice x) { return (NTHelper.NormalizeGuidString(x.Interface.Id) == id); }) == null)
                    {
                        EventCallback(new StatusNotificationData(NICType.WIRED, NTStatusType.Local, ConnectivityState.DISCONNECTED, id, source, ""));
                        wiredStates.TryRemove(id, out _);//remove corresponding device connection state
                    }
                }
            }
            catch (Exception e)
            {
                Log.Fatal("Exception raises up when calling WiredLocalCheck: " + e);
            }
        }

        /// <summary>
        /// Rechecks local connectivity, then forwards the event to NTNetworkAddressChangedEvent
        /// subscribers.
        /// </summary>
        private void NetworkAddressChangedEvent(object sender, EventArgs e)
        {
            CheckLocalConnectivity(NotificationSource.NTAddressChangedEvent);
            OnNTNetworkAddressChanged(e);
        }

        /// <summary>
        /// A change in network availability triggers only the local connectivity check.
        /// </summary>
        private void NetworkAvailabilityChangedEvent(object sender, EventArgs e)
        {
            CheckLocalConnectivity(NotificationSource.NTAvailabilityChangedEvent);
        }
    }
}
