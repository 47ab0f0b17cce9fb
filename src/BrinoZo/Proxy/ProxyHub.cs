/*
 * Keeps the proxy settings for wired and wireless connections and applies the matching one as
 * WebRequest.DefaultWebProxy. Callers pass ProxyConfig lists to UpdateManualProxyConfig or
 * UpdateProxy. UpdateProxyCache then rebuilds two dictionaries keyed by BondID, one of configs and
 * one of built IWebProxy objects, and UpdateDefaultProxy picks a proxy from the current connection
 * state. The singleton subscribes to NTManager status notifications when it is created, so each
 * Local status change repeats that selection. The framework proxy captured at creation is the
 * fallback whenever nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net;
using System.Linq;
using System.Security;
using System.Security.Principal;
using utilities;
using ServiceOS.NetworkSvc;

namespace BrinoZo.Proxy
{
	public class ProxyHub
	{
       
        /// <summary>
        /// Captured when the instance is built, before this class assigns
        /// WebRequest.DefaultWebProxy, so ResetDefaultProxy can restore the framework's own value.
        /// It is also cached for configs that do not use a manual proxy.
        /// </summary>
        private IWebProxy _frameworkDefaultProxy = WebRequest.DefaultWebProxy;
        /// <summary>
        /// Maps BondID to the proxy to apply; only UpdateDefaultProxy and GetWiredProxy read it.
        /// </summary>
        private ConcurrentDictionary<string, IWebProxy> _proxyCache = new ConcurrentDictionary<string, IWebProxy>();
        /// <summary>
        /// Maps BondID to the config as given, including configs whose manual proxy could not be
        /// built.
        /// </summary>
        private ConcurrentDictionary<string, ProxyConfig> _configCache = new ConcurrentDictionary<string, ProxyConfig>();

        /// <summary>
        /// Double-checked locking creates one instance; RegisterEvent runs inside the lock, so the
        /// status handler is subscribed once.
        /// </summary>
        public static ProxyHub Instance
		{
			get
			{
				if (_instance == null)
				{
					lock (_lock)
					{
						if (_instance == null)
						{
							_instance = new ProxyHub();
							_instance.RegisterEvent();
						}
					}
				}
				return _instance;
			}
		}
		private static ProxyHub _instance = null;

		private static object _lock = new object();

		private void RegisterEvent()
		{
			// After this, NTManager status notifications reach OnStatusChanged for the life of the
			// process.
			NTManager.Instance.RegisterStatusNotificationEvent(new NTManager.NTStatusEventHandler(OnStatusChanged));
		}
	
		/// <summary>
		/// Returns the system proxy for the URI, or null when the URI bypasses it: GetProxy returns
		/// the URI unchanged in that direct-access case.
		/// </summary>
		public IWebProxy GetSystemProxyByRequest(Uri uri)
		{			
			// The system proxy is resolved while impersonating the current Windows identity.
			using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
			using (identity.Impersonate())
			{
				Uri proxyUri = WebRequest.GetSystemWebProxy().GetProxy(uri);

				// The WebProxy built here carries no credentials.
				if (proxyUri != null && !proxyUri.Equals(uri))
				{

					return new WebProxy(proxyUri);
				}
				
			}
			return null;
		}

        public IWebProxy GetNetDefaultProxy()
        {
            return _frameworkDefaultProxy;
        }


        /// <summary>
        /// The key lookup is case-sensitive, so "Office" and "office" are different networks.
        /// </summary>
        public ProxyConfig GetWirelessProxyConfigBySSID(string ssid)
        {
            if (string.IsNullOrWhiteSpace(ssid))
            {
                return null;
            }

            // One lookup, so a concurrent Clear can't come between a check and a read.
            if (_configCache.TryGetValue(ssid, out ProxyConfig config))
            {
                return config;
            }
            return null;
        }

        /// <summary>
        /// Returns wireless configs only, from a snapshot of the cache taken at call time.
        /// </summary>
        public List<ProxyConfig> GetWirelessProxyConfigs()
        {
            var all = _configCache?.Values?.ToList();
            return all?.FindAll(e => !e.UseWiredProxy);
        }

        public ProxyConfig GetWirelessProxyConfig()
        {
            var connecteds = NTManager.Instance.GetAllConnectedAPs();
            var all = _configCache?.Values?.ToList();
            // Returns the first cached config whose BondID equals the SSID of any connected access
            // point, compared case-sensitively.
            return all?.FirstOrDefault(e => connecteds.Exists(ssid => string.Equals(e.BondID, ssid)));
        }	

        private IWebProxy GetWiredProxy()
        {
            NTFacility.GetWiredConnectionInfo();
            // The wired entry is stored under string.Empty, so a wired config is found only when
            // its BondID is empty.
            if (_proxyCache.TryGetValue(string.Empty, out IWebProxy proxy))
            {
                return proxy;
            }
            return null;
		}

        public ProxyConfig GetWiredProxyConfig()
        {
            NTFacility.GetWiredConnectionInfo();
            // Same empty-string key as GetWiredProxy, here reading the config rather than the
            // built proxy.
            if (_configCache.TryGetValue(string.Empty, out ProxyConfig config))
            {
                return config;
            }
            return null;
        }
		
		private void ResetDefaultProxy()
		{
			WebRequest.DefaultWebProxy = _frameworkDefaultProxy;
		}
		/// <summary>
		/// Replaces the whole cache with the given list; a null or empty list clears every config
		/// and falls back to the framework proxy.
		/// </summary>
		public void UpdateManualProxyConfig(List<ProxyConfig> configs)
		{
            UpdateProxyCache(configs);
		}

        public void UpdateProxy(List<ProxyConfig> proxyConfigs)
        {
            // Unlike UpdateManualProxyConfig, a null or empty list leaves the cache untouched.
            if (proxyConfigs?.Any() != true)
            {
                return;
            }

            // From the proxy menu to select different NIC interface config, the rule remains that:
            // if select a WIRED card, only remove all other WIRED config but save WIRELESS config
            // if select a WIRELESS network card, only remove all other WIRELESS ssid config but save WIRED config

            var update = new List<ProxyConfig>();
            // The first config decides which kind is being replaced. Example: the cache holds
            // wired "" and wireless "HomeNet"; passing wireless "Office" keeps "" and "Office" and
            // drops "HomeNet".
            bool isWiredProxy = proxyConfigs.First().UseWiredProxy;

            if ((proxyConfigs != null) &&  proxyConfigs.Any())
            {
                update.AddRange(proxyConfigs);
            }
            // Snapshotted with ToList before UpdateProxyCache clears the cache, so the configs of
            // the other kind survive the rebuild.
            var remain = _configCache?.Values?.Where(p => p.UseWiredProxy.Equals(!isWiredProxy))?.ToList();

            if ((remain != null) && remain.Any())
            {
                update.AddRange(remain);                
            }
            
            UpdateProxyCache(update);
        }

        public ProxyConfig GetProxy()
        {
            // A connected wired adapter takes priority over any wireless connection; with neither
            // connected, the result is null.
            if (NTManager.Instance.GetConnectionState(NICType.WIRED, NTStatusType.Local) == ConnectivityState.CONNECTED)
            {
                return GetWiredProxyConfig();
            }
            else if (NTManager.Instance.GetConnectionState(NICType.WIRELESS, NTStatusType.Local) == ConnectivityState.CONNECTED)
            {
                return GetWirelessProxyConfig();
            }
            return null;
        }
		/// <summary>
		/// A non-numeric port falls back to the server string alone. If construction throws, the
		/// error is logged and null is returned, which UpdateProxyCache does not cache.
		/// </summary>
		private WebProxy GenerateProxy(ProxyConfig proxyCfg)
		{
			WebProxy newProxy = null;
			try
			{
                int port = 0;
                // "8080" gives WebProxy(server, 8080); "" or "80a" fails to parse and uses the
                // server string alone.
                if (int.TryParse(proxyCfg.ProxyPort, out port))
                {
                    newProxy = new WebProxy(proxyCfg.ProxyServer, port);
                }
                else
                {
                    newProxy = new WebProxy(proxyCfg.ProxyServer);
                }
                // Without authentication the proxy uses the process's default credentials; with
                // it, only ProxyUser and ProxyPassword are supplied.
                newProxy.UseDefaultCredentials = !proxyCfg.UseAuthentication;
				if (!newProxy.UseDefaultCredentials)
				{
					newProxy.Credentials = new NetworkCredential(proxyCfg.ProxyUser, proxyCfg.ProxyPassword);
				}
			}
			catch (Exception ex)
			{
				Utils.Log.Error(string.Format("GenerateProxy exception: {0}", ex.ToString()));
			}
			return newProxy;
		}
		private void UpdateDefaultProxy()
		{
			bool handled = false;
			// An empty proxy cache skips straight to the framework proxy.
			if (_proxyCache?.Count > 0)
            {
                if (NTManager.Instance.GetConnectionState(NICType.WIRED, NTStatusType.Local) == ConnectivityState.CONNECTED)
                {
                    var wiredProxy = GetWiredProxy();
                    if(wiredProxy != null)
                    {
                        handled = true;
                        WebRequest.DefaultWebProxy = wiredProxy;
					}                    
				}
				// Also reached when the wired adapter is connected but has no wired proxy entry,
				// so a connected wireless network can still supply the proxy.
				if (handled == false)
                {
                    var connecteds = NTManager.Instance.GetAllConnectedAPs();
                    if (connecteds?.Count > 0 && 
                        _proxyCache?.Count > 0)
                    {
                        // The loop does not stop at a match, so when several connected SSIDs have
                        // entries, the last one enumerated is applied. Here SSIDs match
                        // case-insensitively.
                        foreach (var pair in _proxyCache)
                        {
                            if (connecteds?.Exists(e => string.Equals(e, pair.Key, StringComparison.OrdinalIgnoreCase)) == true)
                            {
                                handled = true;
                                WebRequest.DefaultWebProxy = pair.Value;
                            }                                            
                        }
                    }
                }
			}
			// Falls back to the framework proxy, not to none; only DisableProxy sets null.
			if (handled == false)
			{
				ResetDefaultProxy();
			}
		}

        public void DisableProxy()
        {
            // With no default proxy, requests go direct until the next status change or cache
            // update reapplies a proxy.
            WebRequest.DefaultWebProxy = null;
        }
		private void OnStatusChanged(StatusNotificationData notifyData)
		{
			// Only Local status notifications change the default proxy; other status types are
			// ignored.
			if (notifyData.StatusType == NTStatusType.Local)
			{
				UpdateDefaultProxy();
			}
        }

        private void UpdateProxyCache(List<ProxyConfig> proxyCfgs)
        {
            // The cache is replaced, not merged, which is why UpdateProxy adds back the configs of
            // the other kind before calling here.
            _configCache.Clear();
            _proxyCache.Clear();

            if (proxyCfgs != null)
            {
                foreach (var proxyCfg in proxyCfgs)
                {
                    // A config without a server is dropped from both caches, so lookups by its
                    // BondID return null.
                    if (string.IsNullOrWhiteSpace(proxyCfg?.ProxyServer))
                    {
                        continue;
                    }

                    // The BondID must not be null, because ConcurrentDictionary throws
                    // ArgumentNullException on a null key. A repeated BondID overwrites the
                    // earlier entry.
                    string id = proxyCfg.BondID;
                    _configCache[id] = proxyCfg;
                    if (proxyCfg.UseManualProxy)
                    {
                        // A proxy that can't be built gets no entry, so its connection falls back
                        // to the framework proxy rather than to none.
                        WebProxy proxy = GenerateProxy(proxyCfg);
                        if (proxy != null)
                        {
                            _proxyCache[id] = proxy;
                        }
                    }
                    else
                    {
                        // A config that does not use a manual proxy still gets an entry, so its
                        // connection selects the framework proxy explicitly.
                        _proxyCache[id] = _frameworkDefaultProxy;
                    }
                }
            }
            // The default proxy is reapplied after every rebuild, including one that leaves the
            // cache empty.
            UpdateDefaultProxy();
        }

	}

}
