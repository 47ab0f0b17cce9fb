/*
 * Plain settable properties describing one Wi-Fi network's settings; nothing here validates or
 * uses them.
 */
using BrinoZo;

namespace ServiceOS.NetworkSvc
{
    public class WifiNetworkMapper
    {
        public string SSID { get; set; }
        public string Password { get; set; }
        public WifiSecurity Security { get; set; }
        public string User { get; set; }
        public bool AutoConnect { get; set; }
        public bool IsHidden { get; set; }
    }
}
