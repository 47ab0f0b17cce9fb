/*
 * Manages network connectivity for the machine's wired and Wi-Fi adapters through one lazily built
 * shared instance. Device queries enumerate adapters through System.Net.NetworkInformation and a
 * NativeWifi WlanClient. A repeating timer triggers Wi-Fi scans and hooks connection notifications
 * to ConnectivityCheck, which holds the connection states and status callbacks. LoadNTConfig runs
 * a background pass that first applies static wired IPv4 settings and waits for a wired link, then
 * falls back to connecting configured Wi-Fi networks, visible ones before hidden ones. That pass
 * shares an abort flag with AbortAutoNTConfig and Dispose, records failed SSIDs in a locked list,
 * and signals completion through IsLoadWifiConfigCompleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using NativeWifi;
using ServiceOS.NetworkSvc;
using utilities;

namespace BrinoZo
{
    /// <summary>
    /// Singleton dedicated ConfigModel business logic.
    /// </summary>
    public class NTManager
    {
        /// <summary>
        /// Guards only the lazy creation of the shared instance in the Instance getter.
        /// </summary>
        private static object _instanceLock = new object();

        private List<string> _failedConnAPs = new List<string>();            // list contains plain SSID names for user APs that were failed to be connected automatically 

        // For single Wired/WiFi Interface on machine
        private static readonly object _sync = new object();
        /// <summary>
        /// Serializes access to _failedConnAPs between AddFailedConnAP, RemoveFailedConnAP and
        /// GetFailedConnAPs.
        /// </summary>
        private static readonly object _failedConnAPSync = new object();
        /// <summary>
        /// Created and started by InitWifiTimeTick; Dispose stops it and clears the reference.
        /// </summary>
        private System.Timers.Timer _wifiScanTimer = null;
        /// <summary>
        /// Scan period of 10 000 ms; each tick asks every WLAN interface to rescan.
        /// </summary>
        private const int WifiScanInterval = 10 * 1000;
        private const int WiredConnTimeout = 5 * 1000;   // in milliseconds
        private const int WifiConnTimeout = 20 * 1000;   // 20s
        private const int WifiFirstConnTimeout = 80 * 1000; // in first time connect, waitting time is 80s.

        /// <summary>
        /// Cleared by the first CalculateWifiTimeout call, so only the first Wi-Fi wait in this
        /// instance's lifetime gets the longer limit.
        /// </summary>
        private bool firstTry = true;

        /// <summary>
        /// Returns 80 000 ms on the first call and 20 000 ms on every later call;
        /// WaitForWifiConnect turns these into 80 or 20 one-second polls.
        /// </summary>
        private int CalculateWifiTimeout()
        {
            int result;
            if (firstTry)
            {
                result = WifiFirstConnTimeout;
                firstTry = false;
            }
            else
            {
                result = NTManager.WifiConnTimeout;
            }
            return result;
        }
        /// <summary>
        /// Stays null until InitWlanClient constructs it, so members that guard with ?. or explicit
        /// checks return empty results before then.
        /// </summary>
        private NativeWifi.WlanClient _wlanClient;
        /// <summary>
        /// Builds profile text for GenerateWiFiProfile; created together with the WLAN client.
        /// </summary>
        private WifiProfileRepo _wifiProfileRepo;

        /// <summary>
        /// Set by AbortAutoNTConfig and cleared at the start of LoadNTConfig; the wired retry loop
        /// and the Wi-Fi wait loop check it once per second to stop early.
        /// </summary>
        private volatile bool _isStopNTConfigConnect = false;               // 对应user配置的那些网络信息的连接状态 
        /// <summary>
        /// Flipped to true before the handlers are attached, so later calls of
        /// SetupWlanNotificationEvent skip attaching them again.
        /// </summary>
        private volatile bool _isWlanNotificationEventSet = false;          // 标记所有能发现到的网卡是否成功设置了WIFI变化的callback函数状态。因为开始设置callback的过程是异步的
        /// <summary>
        /// Reset to false when a Wi-Fi pass starts. It is set on wired success, Wi-Fi success, an
        /// empty Wi-Fi config, exhaustion of all candidates, or a faulted task. An abort during a
        /// wait returns without setting it.
        /// </summary>
        private volatile bool _isLoadWifiConfigCompleted = false;
        /// <summary>
        /// Becomes true once notification handlers are attached, on InitWlanClient, the first timer
        /// tick or the first GetAllAccessPoints call.
        /// </summary>
        public bool IsWlanInterfacesInitialized {
            get { return _isWlanNotificationEventSet; }
        }

        public bool IsLoadWifiConfigCompleted {
            get {
                // Also reports completion when the pass was aborted, since an aborted run can
                // return without setting _isLoadWifiConfigCompleted.
                return _isLoadWifiConfigCompleted || _isStopNTConfigConnect;
            }
        }
        public bool AutoConnectWlan = true;     // 应对上一次打开AutoConnect动作，无线由于成功连接而意外提早终止的情况。

        /// <summary>
        /// Callback shape passed through to ConnectivityCheck for status notifications.
        /// </summary>
        public delegate void NTStatusEventHandler(StatusNotificationData notifyData);

        /*
         ___________________get nic-device_____________________
        */

        #region GetDevices


        /// <summary>
        /// using Native Api instead of 'netsh' ,'ifconfig...'
        /// </summary>
        /// <returns></returns>
        public async Task<List<NICDevice>> GetDevices()
        {
            // Filled inside the worker task and returned after the await, so callers get the full
            // list or, if enumeration throws, whatever was added before the exception.
            List<NICDevice> devices = new List<NICDevice>();
            await Task.Run(() =>  // run in a task to make the call asynchronous
            {
                try
                {
                    foreach (System.Net.NetworkInformation.NetworkInterface nicInterface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                    {
                        devices.Add(new NICDevice(nicInterface));
                    }
                }
                catch (Exception ex)
                {
                    // Errors are only written to the console; the method still returns normally.
                    Console.WriteLine(ex.ToString());
                }
            });
            return devices;
        }

        /// <summary>
        /// Keeps the wired adapters that NTHelper.IsDeviceUp reports as up; yields an empty list
        /// when none qualify.
        /// </summary>
        public async Task<List<NICDevice>> GetAllConnectedWired()
        {
            var wiredDevices = await GetWiredDevices();
            return wiredDevices?.FindAll(x =>
            {
                return NTHelper.IsDeviceUp(NICType.WIRED, x.Interface);
            });
        }

        public async Task<List<NICDevice>> GetWiredDevices()
        {
            return await GetDevices(NICType.WIRED);
        }

        /// <summary>
        /// Shared filter behind GetWiredDevices: enumerates every adapter and keeps those whose
        /// NICDevice.Type equals the requested type.
        /// </summary>
        private async Task<List<NICDevice>> GetDevices(NICType type)
        {
            var devices = await GetDevices();

            return devices.FindAll(x => { return x.Type == type; });
        }

        /// <summary>
        /// Creates the WLAN client on demand. If the network service is not yet up, it blocks in
        /// NTFacility.waitForNTService and initializes only when that wait succeeds. If the service
        /// is already up, it initializes only when no client exists yet.
        /// </summary>
        public void EnsureWlanClient()
        {
            if (!NTFacility.isNTServcieAvailable())
            {
                Utils.Log.Warning("Network service is not available yet, just wait for it.");
                // Returning here leaves _wlanClient unset, so a later EnsureWlanClient call can
                // try again.
                if (!NTFacility.waitForNTService(200000000))
                {
                    return;
                }
                InitWlanClient();
            }
            else if (_wlanClient == null)
            {
                Utils.Log.Warning("Wlan client is not available, initialize it.");
                InitWlanClient();
            }
        }

        /// <summary>
        /// Collects NICDevice objects for WLAN interfaces in the Connected state. Interfaces for
        /// which CreateFromWlanInterface returns null are left out, and a missing client yields an
        /// empty list.
        /// </summary>
        public async Task<List<NICDevice>> GetAllConnectedWireless()
        {
            List<NICDevice> devices = new List<NICDevice>();

            await Task.Run(() =>
            {
                _wlanClient?.Interfaces?.ToList().Where(p => p.InterfaceState == NativeWifi.Wlan.WlanInterfaceState.Connected
                                           ).ToList().ForEach(i =>
                                           {
                                               var nicObj = NICDevice.CreateFromWlanInterface(i);
                                               if (nicObj != null)
                                               {
                                                   devices.Add(nicObj);
                                               }
                                           });
            });
            return devices;
        }

        /// <summary>
        /// Wraps the NetworkInterface of every WLAN interface, whatever its connection state.
        /// </summary>
        public async Task<List<NICDevice>> GetWirelessDevices()
        {
            List<NICDevice> devices = new List<NICDevice>();

            await Task.Run(() => // run in a task to make the call asynchronous
            {
                foreach (NativeWifi.WlanClient.WlanInterface wInterface in _wlanClient.Interfaces)
                {
                    devices.Add(new NICDevice(wInterface.NetworkInterface));
                }
            });

            return devices;
        }

        /// <summary>
        /// using Native Api instead of 'netsh' ,'ifconfig...' & netstat
        /// </summary>
        /// <returns></returns>
        public NICDevice GetCurrentNICDevice()
        {
            // Returns null when there is no client or when it has no WLAN interface.
            if (_wlanClient == null || _wlanClient.Interfaces == null || _wlanClient.Interfaces.Length == 0) {
                Utils.Log.Warning("GetCurrentInterface, _wlanClient.Interfaces is empty!");
                return null;
            }

            // Picks the first interface whose available-network list is non-empty. If a query
            // throws, the whole call returns null instead of trying the next interface.
            NativeWifi.Wlan.WlanAvailableNetwork[] availableNetworks = null;
            // 通过判断interface是否正在scanning, 来获取当前的Interface
            foreach (NativeWifi.WlanClient.WlanInterface wlanIface in _wlanClient.Interfaces)
            {
                try
                {
                    availableNetworks = wlanIface.GetAvailableNetworkList(NativeWifi.Wlan.WlanGetAvailableNetworkFlags.IncludeAllAdhocProfiles);
                }
                catch (Exception)
                {
                    Utils.Log.Error("GetCurrentInterface, Failed to retrieve wifi networks.");
                    return null;
                }

                if (availableNetworks != null && availableNetworks.Length > 0)
                {
                    return NICDevice.CreateFromWlanInterface(wlanIface);
                }
            }
            // No interface reported any network, so the first interface is used as the default.
            return NICDevice.CreateFromWlanInterface(_wlanClient.Interfaces[0]);
        }
        #endregion
        #region Wifi Sacn Logic

        /*
         ___________________WIFI Scanning logic_____________________
        */
        public List<WifiAccessPoint> AvailableAPs
        {
            get
            {
                // Returns an ordered view built by WirelessHelper from the latest scan result.
                return WirelessHelper.GetOrderedList(_availableAPs);
            }
        }
        /// <summary>
        /// Replaced wholesale by GetAllAccessPoints; AddCustomAP appends to whichever list is
        /// current.
        /// </summary>
        private List<WifiAccessPoint> _availableAPs = new List<WifiAccessPoint>();

        /// <summary>
        /// Null when the WLAN client has not been created.
        /// </summary>
        internal NativeWifi.WlanClient.WlanInterface[] WirelessInterfaces
        {
            get
            {
                return _wlanClient?.Interfaces;
            }
        }
        /// <summary>
        /// Looks the SSID up in ConnectivityCheck's per-AP state map by its lower-cased form. Blank
        /// or unknown SSIDs report DISCONNECTED.
        /// </summary>
        public ServiceOS.NetworkSvc.ConnectivityState GetAPConnectionStatus(string ssid)
        {
            ServiceOS.NetworkSvc.ConnectivityState state = ServiceOS.NetworkSvc.ConnectivityState.DISCONNECTED;
            if (string.IsNullOrWhiteSpace(ssid))
            {
                return state;
            }

            if(ServiceOS.NetworkSvc.ConnectivityCheck.Instance.APConnectionStates.ContainsKey(ssid.ToLower()))
            {
                state = ServiceOS.NetworkSvc.ConnectivityCheck.Instance.APConnectionStates[ssid.ToLower()];
            }

            return state;
        }
        public ServiceOS.NetworkSvc.ConnectivityState GetConnectionState(NICType type, NTStatusType statusType)
        {
            return ConnectivityCheck.Instance.GetConnectionState(type, statusType);
        }

        /// <summary>
        /// Fire-and-forget: the check runs on the thread pool, tagged Manual, and this method
        /// returns before it finishes.
        /// </summary>
        public void CheckLocalNetwork()
        {
            Task.Run(() =>
            {
                ConnectivityCheck.Instance.CheckLocalConnectivity(NotificationSource.Manual);
            });
        }

        /// <summary>
        /// Also fire-and-forget, but tagged AutoConnect instead of Manual.
        /// </summary>
        public void CheckInternetNetwork()
        {
            Task.Run(() =>
            {
                ConnectivityCheck.Instance.CheckInternetConnectivity(NotificationSource.AutoConnect);
            });
        }

        /// <summary>
        /// Wired state wins. The result is true when wired is CONNECTED for the given status type;
        /// otherwise it is true only if wireless is CONNECTED. It reads through Instance, so the
        /// first call can trigger the singleton build.
        /// </summary>
        public bool IsConnected(NTStatusType type)
        {
            bool isConnected = false;
            // Add wired first in case
            if (Instance.GetConnectionState(NICType.WIRED, type) != ConnectivityState.CONNECTED)
            {
                Utils.Log.Debug("No internet connection for wired interface.");

                // Also check wireless if not wired
                if (Instance.GetConnectionState(NICType.WIRELESS, type) == ConnectivityState.CONNECTED)
                {
                    isConnected = true;
                }
                else
                {
                    Utils.Log.Debug("No internet connection for wireless interface.");
                }
            }
            else
            {
                isConnected = true;
            }
            return isConnected;
        }

        /// <summary>
        /// Calls the unregister first so that registering the same handler again does not leave two
        /// copies in ConnectivityCheck.
        /// </summary>
        public void RegisterStatusNotificationEvent(NTStatusEventHandler statusCallbacks)
        {
            UnRegisterStatusNotificationEvent(statusCallbacks);
            ConnectivityCheck.Instance.RegisterStatusNotificationEvent(statusCallbacks);
        }

        public void UnRegisterStatusNotificationEvent(NTStatusEventHandler statusCallbacks)
        {
            ConnectivityCheck.Instance.UnRegisterStatusNotificationEvent(statusCallbacks);
        }

        /// <summary>
        /// Applies the single-handler registration to each entry in list order.
        /// </summary>
        public void RegisterStatusNotificationEvent(List<NTStatusEventHandler> statusCallbacks)
        {
            foreach (NTStatusEventHandler callback in statusCallbacks)
            {
                RegisterStatusNotificationEvent(callback);
            }
        }

        /// <summary>
        /// Tears down in order: it detaches the notification handlers, stops the scan timer, raises
        /// the abort flag for any running config pass, then disposes ConnectivityCheck.
        /// </summary>
        public void Dispose()
        {            
            // remove notification events
            if (_wlanClient != null && _wlanClient.Interfaces !=null)
            {
                foreach (NativeWifi.WlanClient.WlanInterface wlanIface in _wlanClient.Interfaces)
                {
                    // unregister wlan notification event
                    wlanIface.WlanConnectionNotification -= ConnectivityCheck.Instance.OnWlanConnectionNotification;
                }
            }
            
            // stop the wifi scan timer if it's running
            if (_wifiScanTimer != null)
            {
                _wifiScanTimer.Stop();
                // Dropping the reference makes a later InitWifiTimeTick create a fresh timer.
                _wifiScanTimer = null;
            }

            // Abort NT-Config connect
            AbortAutoNTConfig();

            // ConnectivityCheck is disposed last, after its handler has been detached from every
            // interface.
            ConnectivityCheck.Instance.Dispose();
        }

        /// <summary>
        /// Returns the normalized GUID of the first connected interface whose current SSID matches
        /// ap case-insensitively, or an empty string when none does.
        /// </summary>
        public string GetAssociatedInterfaceGuid(string ap)
        {
            foreach (NativeWifi.WlanClient.WlanInterface wlanIface in _wlanClient.Interfaces)
            {
                if (wlanIface.InterfaceState == NativeWifi.Wlan.WlanInterfaceState.Connected)
                {
                    string ssid = WirelessHelper.ExtractSSID(wlanIface.CurrentConnection.wlanAssociationAttributes.dot11Ssid);
                    if (string.Equals(ssid, ap, StringComparison.OrdinalIgnoreCase))
                    {
                        return NTHelper.NormalizeGuidString(wlanIface.InterfaceGuid.ToString());
                    }
                }
            }

            return string.Empty;
        }
        #endregion

        /// <summary>
        /// Each call adds the Elapsed handler again; InitWlanClient is the caller.
        /// </summary>
        private void InitWifiTimeTick()
        {
            if (_wifiScanTimer == null) _wifiScanTimer = new System.Timers.Timer();
            _wifiScanTimer.Interval = WifiScanInterval;
            // AutoReset keeps the timer firing every interval until Dispose stops it.
            _wifiScanTimer.AutoReset = true;
            _wifiScanTimer.Elapsed += OnWifiScanTimer;
            _wifiScanTimer.Start();
        }

        /// <summary>
        /// Runs on a timer thread. It attaches the notification handlers if not yet attached, then
        /// asks each interface to scan. A failing interface is logged and the remaining ones still
        /// scan.
        /// </summary>
        private void OnWifiScanTimer(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (_wlanClient.Interfaces == null) return;

            SetupWlanNotificationEvent();

            foreach (NativeWifi.WlanClient.WlanInterface wlanInterface in _wlanClient.Interfaces)
            {
                try
                {
                    wlanInterface.Scan();
                }
                catch (Exception)
                {
                    Utils.Log.Error("Scan Error");
                }
            }
        }

        /// <summary>
        /// Uses the same selection rule as GetCurrentNICDevice but returns the raw interface. When
        /// no interface reports networks, it yields null instead of the first interface.
        /// </summary>
        internal NativeWifi.WlanClient.WlanInterface GetFirstScanableWirelessInterface()
        {
            try
            {
                NativeWifi.WlanClient.WlanInterface[] wlanInterfaces = Instance.WirelessInterfaces;
                if (wlanInterfaces == null || wlanInterfaces.Length == 0)
                {
                    return null;
                }

                // 通过判断interface是否正在scanning, 来获取当前的Interface
                foreach (NativeWifi.WlanClient.WlanInterface wlanIface in wlanInterfaces)
                {
                    try
                    {
                        NativeWifi.Wlan.WlanAvailableNetwork[] availableNetworks = wlanIface.GetAvailableNetworkList(NativeWifi.Wlan.WlanGetAvailableNetworkFlags.IncludeAllAdhocProfiles);
                        if (availableNetworks != null && availableNetworks.Length > 0)
                        {
                            return wlanIface;
                        }
                    }
                    catch (Exception)
                    {
                        Utils.Log.Error("Failed to retrieve Wifi networks.");
                        return null;
                    }
                }
            }
            catch (Exception)
            {
                Utils.Log.Error("Failed to GetFirstScanableWirelessInterface.");
            }
            return null;
        }

        /// <summary>
        /// Attaches ConnectivityCheck.OnWlanConnectionNotification to each interface present at
        /// that moment. The flag is set first, so later calls skip this block.
        /// </summary>
        private void SetupWlanNotificationEvent()
        {
            if (_wlanClient.Interfaces != null && !this._isWlanNotificationEventSet)
            {
                this._isWlanNotificationEventSet = true;
                foreach (var inf in _wlanClient.Interfaces)
                {
                    inf.WlanConnectionNotification += new NativeWifi.WlanClient.WlanInterface.WlanConnectionNotificationEventHandler(ConnectivityCheck.Instance.OnWlanConnectionNotification);
                }
            }
        }

        /// <summary>
        /// get all of the access points.
        /// </summary>
        /// <param name="withStatus"></param>
        /// <returns></returns>
        public List<WifiAccessPoint> GetAllAccessPoints(bool withStatus = false)
        {
            // The scan fills a list of its own that replaces the field at the end, so AvailableAPs
            // reads the previous scan while this method runs on another thread.
            List<WifiAccessPoint> availableAPs = new List<WifiAccessPoint>();
            // An error on one interface is logged and the others are still read, so the result can
            // be partial.
            try
            { 
                // 对于发现的Inf查看一下是否设置过Wifi状态变化Callback
                SetupWlanNotificationEvent();

                _wlanClient?.Interfaces?.ToList().ForEach(iface =>
                {
                    try
                    {
                        List<WifiAccessPoint> aplist = WirelessHelper.ExtractAccessPoint(iface.GetAvailableNetworkList(NativeWifi.Wlan.WlanGetAvailableNetworkFlags.IncludeAllAdhocProfiles));
                        availableAPs.AddRange(aplist);
                    }
                    catch (Exception)
                    {
                        Utils.Log.Error("Failed to retrieve Wifi networks.");
                    }
                });
            }
            catch (Exception)
            {
                Utils.Log.Error("Failed to Enumerate Wifi AccessPoint.");
            }

            // Distinct relies on WifiAccessPoint's equality to collapse entries that were seen on
            // more than one interface.
            _availableAPs = availableAPs.Distinct().ToList();
            // update the status for each ap
            if(withStatus) ConnectivityCheck.Instance.UpdateStatusInAPList();

            // With withStatus false, the ConnectivityCheck status refresh is skipped and only the
            // scan result is ordered and returned.
            return WirelessHelper.GetOrderedList(_availableAPs);
        }

        /// <summary>
        /// 获取所有连接成功的网络设备
        /// add function to get all connected AP
        /// </summary>
        /// <returns></returns>
        public List<string> GetAllConnectedAPs()
        {
            // Returns the SSIDs of connected interfaces in interface order, one entry per
            // connected interface, so two interfaces on the same network give duplicates.
            List<string> connectedSsids = new List<string>();
            _wlanClient?.Interfaces?.ToList()?.ForEach(i =>
            {
                try
                {
                    if (i.InterfaceState == NativeWifi.Wlan.WlanInterfaceState.Connected)
                    {
                        NativeWifi.Wlan.Dot11Ssid ssid = i.CurrentConnection.wlanAssociationAttributes.dot11Ssid;
                        connectedSsids.Add(WirelessHelper.ExtractSSID(ssid));
                    }
                }
                catch (Exception ex)
                {
                    Utils.Log.Error($"{nameof(GetAllConnectedAPs)} error, Failed to get connected Wifi information. message is " + ex.ToString());
                }
            });
            return connectedSsids;
        }

        /// <summary>
        /// 首先通过Wifi AdapterInterface获得所有的可用网络列表。
        /// 然后比较这个列表和IPInterfaceProperty中已经连接的SSID名称
        /// 如果匹配则返回AccessPoint
        /// </summary>
        /// <returns></returns>
        public WifiAccessPoint GetFirstConnectedAP()
        {
            // For each connected interface, looks for its SSID among that interface's visible
            // networks with an ordinal, case-sensitive match and returns the first hit. Returns
            // null when nothing matches; a missing client ends in the outer catch and also yields
            // null.
            try
            {
                foreach (NativeWifi.WlanClient.WlanInterface iface in _wlanClient.Interfaces)
                {
                    try
                    {
                        if (iface.InterfaceState == NativeWifi.Wlan.WlanInterfaceState.Connected)
                        {
                            string connectedSSID = WirelessHelper.ExtractSSID(iface.CurrentConnection.wlanAssociationAttributes.dot11Ssid);
                            var aplist = WirelessHelper.ExtractAccessPoint(iface.GetAvailableNetworkList(NativeWifi.Wlan.WlanGetAvailableNetworkFlags.IncludeAllAdhocProfiles));
                            if (aplist == null || aplist.Count <= 0)
                            {
                                continue;
                            }
                            var result = aplist.FirstOrDefault(e => string.Equals(e.SSID, connectedSSID));
                            if (result != null)
                            {
                                return result;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        Utils.Log.Error("Failed to retrieve Wifi networks.");
                    }
                 }
            }
            catch (Exception ex)
            {
                Utils.Log.Error($"{nameof(GetFirstConnectedAP)} Error, Failed to get connected Wifi information. message is " + ex.ToString());
                return null;
            }

            return null;
        }


        /// <summary>
        /// Set the current wifi.
        /// This function will be called when calling connect wifi api
        /// </summary>
        /// <param name="currentWifi"></param>
        internal void SetCurrentConnectingWifi(WifiAccessPoint currentWifi)
        {
            // Recorded so TrytoDeleteWifiProfile can fall back to this SSID; that method's finally
            // clears it again.
            _currentWifi = currentWifi;
        }

        /// <summary>
        /// Now get current connecting wifi
        /// We need to cache it in the API Manager.
        /// If wifi connect failed, we need to remove
        /// profile automatically
        /// </summary>
        /// <returns></returns>
        public WifiAccessPoint GetCurrentConnectingWifi()
        {
            return _currentWifi;
        }
        /// <summary>
        /// volatile so a reference written on one thread is seen by readers on other threads
        /// without a lock.
        /// </summary>
        private volatile WifiAccessPoint _currentWifi = null;

        // Singleton
        private static NTManager _instance = null;
        public static NTManager Instance
        {
            get
            {
                // Double-checked locking: the outer test avoids taking the lock on every access,
                // and the inner test stops two threads that both saw null from each building an
                // instance. EnsureWlanClient runs inside the lock before the instance is published,
                // so the first callers of Instance may block until the network service is available.
                if (_instance == null)
                {
                    // The first access blocks inside this lock until EnsureWlanClient returns.
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                        {
                            NTManager manager = new NTManager();
                            manager.EnsureWlanClient();
                            _instance = manager;
                        }
                    }
                }
                return _instance;
            }
        }          

        #region InternetStatus
        /// <summary>
        /// Synchronous passthrough, unlike CheckInternetNetwork, which runs the same check on the
        /// thread pool.
        /// </summary>
        public void CheckInternetConnectivity(ServiceOS.NetworkSvc.NotificationSource source = ServiceOS.NetworkSvc.NotificationSource.AutoConnect)
        {
            ServiceOS.NetworkSvc.ConnectivityCheck.Instance.CheckInternetConnectivity(source);
        }

        public bool CaptivePortalUsed = false;
        #endregion

        /// <summary>
        /// Builds the client and profile repo, hooks notifications and starts scanning. Any
        /// exception is logged and swallowed. If it happens after the client is built, the client
        /// stays set but the timer may not be running.
        /// </summary>
        private void InitWlanClient()
        {
            Utils.Log.Info("Init Wlan Client start");
            try
            {
                _wlanClient = new NativeWifi.WlanClient();
                _wifiProfileRepo = new WifiProfileRepo();

                // Order matters: the client must exist before handlers are attached and before the
                // first timer tick dereferences it.
                SetupWlanNotificationEvent();
                // Scan wifi networks every few seconds
                InitWifiTimeTick();
            }
            catch (Exception ex)
            {
                Utils.Log.Error($"{nameof(InitWlanClient)} Error: " + ex.Message);
            }

            Utils.Log.Info("Init Wlan Client end");
        }

        /// <summary>
        /// Deletes the profile for the SSID the interface currently reports, or for the SSID
        /// recorded by SetCurrentConnectingWifi when the interface reports none. The recorded AP is
        /// always cleared afterwards, even on failure.
        /// </summary>
        internal void TrytoDeleteWifiProfile(NativeWifi.WlanClient.WlanInterface _interface)
        {
            string ssid = string.Empty;
            try
            {
                // needConnected false reads the association SSID even when the interface is not in
                // the Connected state.
                ssid = Instance.GetAssociatedAP(_interface, false);
                if (string.IsNullOrWhiteSpace(ssid))
                {
                    ssid = _currentWifi?.SSID;
                }

                if (!string.IsNullOrWhiteSpace(ssid))
                {
                    _interface.DeleteProfile(ssid);

                    // Both names go through the log helper's AP-name transform before being
                    // written.
                    string obfuscateSSID = Utils.Log.ObfuscateAPname(ssid);
                    string obfuscateCurrentSSID = Utils.Log.ObfuscateAPname(_currentWifi?.SSID);
                    Utils.Log.Debug($"{nameof(TrytoDeleteWifiProfile)}, ssid: {obfuscateSSID}, currentConnectingSSID: {obfuscateCurrentSSID}");
                }
            }
            catch (Exception ex)
            {
                string obfuscateSSID = Utils.Log.ObfuscateAPname(ssid);
                string obfuscateCurrentSSID = Utils.Log.ObfuscateAPname(_currentWifi?.SSID);
                Utils.Log.Error($"Failed to delete profile, ssid: {obfuscateSSID}, currentConnectingSSID: {obfuscateCurrentSSID}, {ex.ToString()}");
            }
            finally
            {
                SetCurrentConnectingWifi(null);
            }
        }

        /// <summary>
        /// lock wifiConnStates & _failedConnAPs
        /// </summary>
        /// <param name="ssid"></param>
        internal void AddFailedConnAP(string ssid)
        {
            // Adds without a duplicate check, so the same SSID can appear more than once.
            lock(_failedConnAPSync)
            {
                if(_failedConnAPs != null) _failedConnAPs.Add(ssid);
            }
        }

        /// <summary>
        /// lock wifiConnStates & _failedConnAPs
        /// </summary>
        /// <param name="ssid"></param>
        internal void RemoveFailedConnAP(string ssid)
        {
            lock(_failedConnAPSync)
            {
                // List.Remove deletes only the first matching entry.
                _failedConnAPs.Remove(ssid);
            }
        }

        internal string GenerateWiFiProfile(WifiAccessPoint ap)
        {
            return _wifiProfileRepo.genWifiProfile(ap);
        }

        /// <summary>
        /// Yields an empty string for a null interface, or when needConnected is true and the
        /// interface is not Connected. Read errors are logged and also give an empty string.
        /// </summary>
        internal string GetAssociatedAP(NativeWifi.WlanClient.WlanInterface wlanInterface, bool needConnected = false)
        {
            string ssid= string.Empty;

            if (wlanInterface == null)
            {
                return ssid;
            }

            try
            {
                if (wlanInterface.InterfaceState == NativeWifi.Wlan.WlanInterfaceState.Connected || !needConnected)
                {
                    ssid = WirelessHelper.ExtractSSID(wlanInterface.CurrentConnection.wlanAssociationAttributes.dot11Ssid);
                }
            }
            catch (Exception ex)
            {
                Utils.Log.Error($"{nameof(GetAssociatedAP)} error, Failed to get connected Wifi information. message is " + ex.ToString());
            }

            return ssid;
        }

        // Auto config NT Api
        public void LoadNTConfig(List<IPV4ConfigurationMapper> ipv4Config, List<WifiNetworkMapper> wifiConfig)
        {
            // A new run starts unaborted, whatever ended the one before.
            lock (_sync) {
                _isStopNTConfigConnect = false;
            }
            // Only exceptions thrown while scheduling land in this catch; failures inside the task
            // go to the OnlyOnFaulted continuation.
            try
            {
                // NOTE: function returns as soon as it starts a task - let the task start everything in parallel
                Task.Run(() =>
                {
                    // Wired goes first. Wi-Fi is attempted only when the wired path returns false,
                    // and that includes an abort during the wired retries.
                    if (ConnectWiredConfig(ipv4Config))
                    {
                        Utils.Log.Info("Wired network configuration is available.");
                        _isLoadWifiConfigCompleted = true;
                    }
                    else if (ConnectWifiConfig(wifiConfig))
                    {
                        Utils.Log.Info("Wifi network configuration is available.");
                    }
                }).ContinueWith(tsk =>
                {
                    // A failed run is logged and counts as finished, so callers waiting on
                    // IsLoadWifiConfigCompleted are released.
                    Utils.Log.Error("NTModel Get Mailbox Network Configs Error: " + tsk.Exception.InnerException.Message);
                    _isLoadWifiConfigCompleted = true;
                }, TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                Utils.Log.Error("NTModel Get Mailbox Network Configs Error: " + ex.Message);
            }

        }

        /// <summary>
        /// Returns true as soon as any wired adapter is connected. With no config it checks once.
        /// Otherwise each adapter is matched by MAC, static settings are applied only where they
        /// differ, and the link is then polled up to five times.
        /// </summary>
        private bool ConnectWiredConfig(List<IPV4ConfigurationMapper> ipv4Config)
        {
            if (ipv4Config == null || ipv4Config.Count <= 0) {
                return WaitForWiredConnect();
            }

            foreach(ROOT.CIMV2.Win32.NetworkAdapterConfiguration adapter in Wired.List()) {
                // The adapter MAC is normalized by NTFacility and turned into a 64-bit number so
                // it can be compared with the mapper's numeric MacAddress.
                ulong macAddress = Utils.ConvertMacStringToUInt64(NTFacility.formatMacAddress(adapter.MACAddress));
                IPV4ConfigurationMapper config = null;
                foreach(IPV4ConfigurationMapper x in ipv4Config) {
                    // The first config whose MAC matches wins; later entries with the same MAC are
                    // ignored.
                    if (x.MacAddress.Equals(macAddress)) {
                        config = x;
                        break;
                    }
                }

                // Only update ipv4 configuration if it's not a DHCP.
                if (config != null && !config.DHCP)
                {
                    uint index = adapter.Index;
                    string ipAddress = Utils.ConvertUInt32ToIPv4String(config.IP);
                    string mask = Utils.ConvertUInt32ToIPv4String(config.Mask);
                    string gateway = Utils.ConvertUInt32ToIPv4String(config.Gateway);
                    HashSet<string> dnsSet = new HashSet<string>();
                    // The HashSet drops repeated DNS servers before they are compared with the
                    // adapter's search order.
                    foreach(uint ip in config.DNSs)
                    {
                        dnsSet.Add(Utils.ConvertUInt32ToIPv4String(ip));
                    }
                    
                    // Only the first address the adapter reports in each field is compared,
                    // case-insensitively. A null or empty adapter array counts as different and
                    // triggers a rewrite.
                    if (!EqualToAdapterAddress(ipAddress, adapter.IPAddress) ||
                        !EqualToAdapterAddress(mask, adapter.IPSubnet) ||
                        !EqualToAdapterAddress(gateway, adapter.DefaultIPGateway)) {
                            var psObject = Wired.SetStaticIP(ipAddress, mask, gateway, index);
                            if (!psObject.Success) {
                                Utils.Log.Warning("Failed to set wired network");
                                // A failed write skips this adapter's DNS and link checks and
                                // moves on to the next adapter.
                                continue;
                            }
                    }

                    string[] expectedDnsAddr = adapter.DNSServerSearchOrder;

                    // The comparison is element by element, so the same servers in another order
                    // count as different and get rewritten.
                    if (!EqualStringArray(expectedDnsAddr, dnsSet.ToArray()))
                    {
                        var psObject = Wired.SetDNSServer(dnsSet, index);
                        if (!psObject.Success)
                        {
                            Utils.Log.Warning("Failed to set wired DNS server.");
                            continue;
                        }
                    }

                    int maxTimetoCheck = 5;// try 5 times to check network connection is ok?                
                    // Up to 5 polls one second apart, so about 5 s per statically configured
                    // adapter before moving on. An abort ends the whole wired pass with false.
                    for (int i = 0; i < maxTimetoCheck; i++)
                    {
                        if (IsAbortNTConnect())
                        {
                            return false;
                        }

                        if (WaitForWiredConnect()) {
                            return true;
                        }
                        Thread.Sleep(1000);
                    }
                }
            }
            // Final check after all adapters, which covers DHCP adapters and adapters without a
            // matching config.
            return WaitForWiredConnect();
        }

        /// <summary>
        /// Returns true only when a configured network connects within the timeout. Visible
        /// non-hidden SSIDs from a fresh scan are tried first, then every hidden entry. A null from
        /// GetWifiConnectionResult means that AP failed and the next one is tried.
        /// </summary>
        private bool ConnectWifiConfig(List<WifiNetworkMapper> wifiConfig)
        {
            if (wifiConfig == null || wifiConfig.Count <= 0)
            {
                _isLoadWifiConfigCompleted = true;
                return false;
            }            

            _isLoadWifiConfigCompleted = false;
            WifiAccessPoint ap = null;
            bool? retVal = null;

            // connecting network
            var connectTaskList = Instance.GetAllAccessPoints().Where(p => wifiConfig.Exists(q => q.SSID.Equals(p.SSID) && q.IsHidden == false)).ToList();
            foreach (var AP in connectTaskList)
            {
                var apmapper = wifiConfig.FirstOrDefault(x => x.SSID == AP.SSID);
                if (apmapper == null || apmapper.SSID == null)
                {
                    continue;
                }

                // The scanned AP object is updated in place with the configured password and flags
                // before connecting.
                ap = AP;
                ap.Password = apmapper.Password;
                ap.AutoSave = apmapper.AutoConnect;
                ap.IsHidden = apmapper.IsHidden;

                if(IsConnectWifiSuccessful(ap))
                {
                    retVal = GetWifiConnectionResult(ap);
                    if (retVal != null)
                        return retVal.Value;
                }
            }

            // hidden network
            foreach (var apmapper in wifiConfig.Where(p => p.IsHidden == true))
            {
                // Hidden networks are not taken from the scan, so each one is built directly from
                // its config entry.
                ap = new WifiAccessPoint(apmapper, true);

                if (IsConnectWifiSuccessful(ap))
                {
                    retVal = GetWifiConnectionResult(ap);
                    if (retVal != null)
                        return retVal.Value;
                }
            }

            // Reached only when no candidate produced a result; ap holds the last AP tried, or
            // null if none was tried.
            _isLoadWifiConfigCompleted = true;

            // check if the ap is connecting
            if (IsApConnecting(ap?.SSID))
            {
                ConnectivityCheck.Instance.WirelessLocalCheck(NotificationSource.AutoConnect);
            }
            return false;
        }

        /// <summary>
        /// Appends to the current scan list. The next GetAllAccessPoints call replaces that list,
        /// so the added entry is dropped.
        /// </summary>
        public void AddCustomAP(WifiAccessPoint customAP)
        {
            if (_availableAPs == null)
                _availableAPs = new List<WifiAccessPoint>();
            _availableAPs.Add(customAP);
        }

        private void OnLoadNetworkConfigThread()
        {
        }


        /// <summary>
        /// Starts a connection without waiting for the link. An AP already CONNECTED is not
        /// reconnected; instead, a synthetic local CONNECTED notification carrying the interface
        /// GUID and SSID is pushed to ConnectivityCheck. Exceptions are logged and yield false.
        /// </summary>
        private bool IsConnectWifiSuccessful(WifiAccessPoint AP)
        {
            if (AP == null || AP.SSID == null)
            {
                Utils.Log.Warning($"{nameof(IsConnectWifiSuccessful)}, AP or SSID is empty!");
                return false;
            }

            string ssid = Utils.Log.ObfuscateAPname(AP.SSID);
            Utils.Log.Info($"Connect {ssid} automatically, AP hidden is {AP.IsHidden}");

            bool conn = false;
            try
            {
                if (AP.ConnectionStatus == ConnectivityState.CONNECTED)
                {
                    ssid = Utils.Log.ObfuscateAPname(AP.SSID);
                    Utils.Log.Info($"Already connected to AP: {ssid}, No need to reconnect again");

                    // 通知connection，模拟event msg。
                    string interfaceGuid = GetAssociatedInterfaceGuid(AP.SSID);
                    ServiceOS.NetworkSvc.StatusNotificationData notifyData = new ServiceOS.NetworkSvc.StatusNotificationData(ServiceOS.NetworkSvc.NICType.WIRELESS, ServiceOS.NetworkSvc.NTStatusType.Local,ServiceOS.NetworkSvc.ConnectivityState.CONNECTED, 
                        interfaceGuid, ServiceOS.NetworkSvc.NotificationSource.NativeWifi, AP.SSID);
                    ServiceOS.NetworkSvc.ConnectivityCheck.Instance.EventCallback(notifyData);

                    conn = true;
                }
                else
                {
                     // The result of AP.Connect(true) decides success here; the wait for the link
                     // happens later in GetWifiConnectionResult.
                     conn = AP.Connect(true);
                }

                if (!conn)
                {
                    ssid = Utils.Log.ObfuscateAPname(AP.SSID);
                    Utils.Log.Warning($"{nameof(ConnectWifiConfig)}, failed to connect {ssid}!");
                }
            }
            catch (Exception ex)
            {
                Utils.Log.Error($"{nameof(IsConnectWifiSuccessful)} exception, " + ex.ToString());
            }
            return conn;
        }

        /// <summary>
        /// Three-way result. It is true when the wireless link comes up, false when the wait ended
        /// because of an abort, and null on timeout, so the caller moves on to the next AP. Only
        /// timed-out SSIDs are added to the failed list.
        /// </summary>
        private bool? GetWifiConnectionResult(WifiAccessPoint AP)
        {
            string ssid = null;
            // The first call waits up to 80 s, later calls 20 s.
            if (WaitForWifiConnect(AP, CalculateWifiTimeout()))
            {
                ssid = Utils.Log.ObfuscateAPname(AP.SSID);
                Utils.Log.Info($"Connected to {ssid} successfully.");
                _isLoadWifiConfigCompleted = true;
                return true;
            }
            else
            {
                // 禁止autoconnect
                if (IsAbortNTConnect())
                {
                    return false; //对应当user想要手动连接的时候，此时后台AutoConnect中止，return 给上层函数，上层不再进行同步
                }

                AddFailedConnAP(AP.SSID);

                ssid = Utils.Log.ObfuscateAPname(AP.SSID);
                Utils.Log.Info($"Failed to connect {ssid} automatically");
            }
            // continue to find next ap
            return null;
        }

        /// <summary>
        /// Returns true for a blank SSID or for one missing from the ordered AP list. Otherwise it
        /// is true only when that AP's status is CONNECTING. The lookup is ordinal and
        /// case-sensitive.
        /// </summary>
        private bool IsApConnecting(string ssid)
        {
            bool ret = true;
            if(string.IsNullOrWhiteSpace(ssid))
            {
                return ret;
            }

            WifiAccessPoint ap = AvailableAPs.FirstOrDefault<WifiAccessPoint>(e => string.Equals(e.SSID, ssid));
            if(ap == null)
            {
                return ret;
            }

            return ap.ConnectionStatus == ConnectivityState.CONNECTING;
        }

        /// <summary>
        /// Checks the aggregate local wireless state, not the state of a particular SSID.
        /// </summary>
        private bool IsWirelessNetworkAvailable()
        {
            return GetConnectionState(NICType.WIRELESS, NTStatusType.Local) == ConnectivityState.CONNECTED;
        }

        /// <summary>
        /// Polls once a second for timeout/1000 rounds; for example, 20 000 ms gives 20 checks. Any
        /// local wireless connection counts as success. Each round pushes the AP's current status
        /// to ConnectivityCheck; on abort the AP is reported DISCONNECTED first.
        /// </summary>
        private bool WaitForWifiConnect(WifiAccessPoint ap, int timeout)
        {
            int timeoutSec = timeout/1000;
            int elapsedSeconds = 0;
            // Holds one entry for this AP, rewritten each round and passed whole to
            // UpdateAPConnectionState.
            Dictionary<string, ConnectivityState> wifiConnStates = new Dictionary<string, ConnectivityState>();

            while (elapsedSeconds < timeoutSec)
            {
                if (IsWirelessNetworkAvailable())
                {
                    return true; //对应成功
                }

                // 禁止autoconnect， timeout out lead to Abortion.
                if (_isStopNTConfigConnect)
                {
                    // After abort, Update ssid in Dictionary to Disconnect.
                    wifiConnStates[ap.SSID] = ConnectivityState.DISCONNECTED;
                    ConnectivityCheck.Instance.UpdateAPConnectionState(wifiConnStates, false);
                    return false;
                }

                wifiConnStates[ap.SSID] = ap.ConnectionStatus;                                
                ConnectivityCheck.Instance.UpdateAPConnectionState(wifiConnStates, false);
                ++elapsedSeconds;
                Thread.Sleep(1000);
            }

            return false; //对应失败
        }

        // Wired network
        private bool WaitForWiredConnect()
        {
            // On success, a local CONNECTED event for the wired interface GUID, tagged
            // AutoConnect, is pushed to ConnectivityCheck before returning true.
            string interfaceGuid = string.Empty;
            if (IsWiredNetworkAvailable(out interfaceGuid))
            {
                ConnectivityCheck.Instance.EventCallback(new ServiceOS.NetworkSvc.StatusNotificationData(ServiceOS.NetworkSvc.NICType.WIRED,
                    ServiceOS.NetworkSvc.NTStatusType.Local, ServiceOS.NetworkSvc.ConnectivityState.CONNECTED, interfaceGuid,
                    ServiceOS.NetworkSvc.NotificationSource.AutoConnect));
                return true; // 对应成功
            }
            return false; // 对应失败
        }

        /// <summary>
        /// Reads the flag under the same lock that LoadNTConfig and AbortAutoNTConfig use when
        /// writing it.
        /// </summary>
        private bool IsAbortNTConnect()
        {
            bool isStop = false;
            lock(_sync)
            {
                isStop = _isStopNTConfigConnect;
            }
            return isStop;
        }

        internal void AbortAutoNTConfig()
        {
            // The flag stays set until the next LoadNTConfig starts a new run.
            lock (_sync) {
                _isStopNTConfigConnect = true;
            }
        }

        private bool EqualToAdapterAddress(string addr, string[] adapterAddr) {
            if (addr == null || adapterAddr == null || adapterAddr.Length == 0)
                return false;
            return String.Compare(addr, adapterAddr[0], true) == 0;
        }

        /// <summary>
        /// Two nulls are equal and one null is not. Otherwise the lengths must match and each
        /// position must match ignoring case.
        /// </summary>
        private bool EqualStringArray(string[] str1, string[] str2) {
            if (str1== null && str2 == null) {
                return true;
            }

            if (str1 == null || str2 == null) {
                return false;
            }

            if (str1.Length != str2.Length) {
                return false;
            }

            for(int i = 0; i < str1.Length; ++ i) {
                if (String.Compare(str1[i], str2[i], true) != 0) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Blocks on the async device query with .Result and picks the first adapter that
        /// NTHelper.IsWiredConnected accepts. interfaceGuid receives the normalized Id of that
        /// adapter.
        /// </summary>
        private bool IsWiredNetworkAvailable(out string interfaceGuid)
        {
            var eth = GetWiredDevices().Result.FirstOrDefault(x =>
                NTHelper.IsWiredConnected(x)
                );
            
            interfaceGuid = NTHelper.NormalizeGuidString(eth?.Interface?.Id);

            if(eth != null)
            {
                return true;
            }
            return false;
        }

        public List<string> GetFailedConnAPs()
        {
            List<string> failedConnAPs = null;
            lock (_failedConnAPSync)
            {
                // A copy is returned, so callers can iterate it while AddFailedConnAP runs.
                failedConnAPs = new List<string>(_failedConnAPs);
            }
            return failedConnAPs;
        }

        /// <summary>
        /// Compares the argument case-insensitively with each interface's Guid.ToString() text.
        /// Returns CONNECTED only when the matching interface is in the Connected state.
        /// </summary>
        internal ConnectivityState GetInterfaceGuidStatus(string interfaceGuid)
        {
            if(_wlanClient == null)
            {
                return ConnectivityState.DISCONNECTED;
            }

            foreach(NativeWifi.WlanClient.WlanInterface wlanIface in _wlanClient.Interfaces)
            {
                if (wlanIface.InterfaceGuid.ToString().Equals(interfaceGuid, StringComparison.OrdinalIgnoreCase) && wlanIface.InterfaceState == NativeWifi.Wlan.WlanInterfaceState.Connected)
                {
                    return ConnectivityState.CONNECTED;
                }
            }

            return ConnectivityState.DISCONNECTED;
        }
        #region Wlan Client
        /// <summary>
        /// Uses the same unregister-then-register pattern as RegisterStatusNotificationEvent,
        /// applied to address-change events.
        /// </summary>
        public void RegisterNTAddressChangedEvent(EventHandler handler)
        {
            UnRegisterNTAddressChangedEvent(handler);
            ConnectivityCheck.Instance.RegisterNTNetworkAddressEvent(handler);
        }

        public void UnRegisterNTAddressChangedEvent(EventHandler handler)
        {
            ConnectivityCheck.Instance.UnRegisterNTNetworkAddressEvent(handler);
        }
        #endregion


        internal NativeWifi.WlanClient.WlanInterface GetFirstConnectedWlanInterface()
        {
            // Takes one snapshot of the client and its interface array, so the null checks and the
            // search use the same objects.
            NativeWifi.WlanClient client = _wlanClient;
            if (client == null) return null;

            var iface = client.Interfaces;
            if (iface == null) return null;

            return iface.FirstOrDefault(i => i.InterfaceState == NativeWifi.Wlan.WlanInterfaceState.Connected);
        }
    }
}
