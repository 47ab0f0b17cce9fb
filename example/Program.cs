/*
 * Sets up a simulated environment and then drives the library in a fixed order, printing each
 * result. The environment is two access points in the air, the local test site as the default web
 * proxy, and the TCP/IP parameters registry key. The run lists adapters and visible networks, sets
 * a proxy for the home network and registers for status events. It then connects and waits up to
 * 30 seconds for an Internet status, calls setHostName and reads the name back, pings loopback,
 * and disposes the manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using BrinoZo;
using BrinoZo.Proxy;
using Microsoft.Win32;
using NativeWifi;
using ServiceOS.NetworkSvc;
using Stubs;

/// <summary>
/// The library's caller: it does the host's part (the air, the test site, the registry key), then
/// only calls the library and prints what each call returned.
/// </summary>
class Program
{
    static void Main()
    {
        const string ssid = "HomeNet", key = "correct horse";
        Air.Add(new AccessPoint { SSID = ssid, Key = key, SignalQuality = 80 });
        Air.Add(new AccessPoint { SSID = "CafeNet", Auth = Wlan.Dot11AuthAlgorithm.IEEE80211_Open, Cipher = Wlan.Dot11CipherAlgorithm.None, SignalQuality = 40 });
        ConnectTestSite site = new ConnectTestSite();
        WebRequest.DefaultWebProxy = site.Proxy;
        // Creates the key if it is absent and releases the returned handle at once.
        Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters").Dispose();

        NTManager manager = NTManager.Instance;
        foreach (NICDevice device in manager.GetDevices().Result.Concat(manager.GetWirelessDevices().Result))
        {
            Console.WriteLine($"adapter: {device.Interface.Name} ({device.Type})");
        }
        foreach (WifiAccessPoint ap in manager.GetAllAccessPoints())
        {
            Console.WriteLine($"network: {ap.SSID} {ap.Security}/{ap.Encryption} strength {ap.Strength}");
        }

        ProxyHub.Instance.UpdateProxy(new List<ProxyConfig> { new ProxyConfig(true, false, ssid, "127.0.0.1", site.Port.ToString(), false, null, null) });
        ManualResetEvent online = new ManualResetEvent(false);
        // Registered before Connect so that notifications raised during the join reach the
        // handler; only a connected Internet status releases the wait below.
        manager.RegisterStatusNotificationEvent(data =>
        {
            Console.WriteLine($"status: {data.ConnectionType} {data.StatusType} {data.ConnectionStatus} {data.SSID}");
            if (data.StatusType == NTStatusType.Internet && data.IsConnected)
            {
                online.Set();
            }
        });
        WifiAccessPoint home = manager.GetAllAccessPoints().First(ap => ap.SSID == ssid);
        home.Password = key;
        Console.WriteLine($"connect {ssid}: {home.Connect()} {home.ConnectionResult}");
        // WaitOne gives false when no such status arrived within 30 seconds.
        Console.WriteLine($"online: {online.WaitOne(TimeSpan.FromSeconds(30))}");
        ProxyConfig proxy = ProxyHub.Instance.GetProxy();
        Console.WriteLine($"proxy in use: {proxy?.ProxyServer}:{proxy?.ProxyPort}");

        Console.WriteLine($"set host name: {NTFacility.setHostName("example-host")}, read back: {Wired.GetHostname()}");
        PingReply reply = PingHelper.Send(IPAddress.Loopback, IPAddress.Loopback, 1000, new byte[] { 1, 2, 3, 4 });
        Console.WriteLine($"ping 127.0.0.1: {reply.Status} in {reply.RoundTripTime.TotalMilliseconds} ms");

        manager.Dispose();
        Console.WriteLine("disposed");
    }
}
