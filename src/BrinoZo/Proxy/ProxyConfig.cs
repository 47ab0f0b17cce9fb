/*
 * Carries one connection's proxy settings, for either a wired adapter or a wireless network
 * identified by BondID, whose value ProxyHub uses as its cache key. The full constructor sets
 * every setting except ProxyDomain. The parameterless one leaves all fields at their defaults for
 * callers that assign properties one by one.
 */
using System.ComponentModel;


namespace BrinoZo.Proxy
{
	public class ProxyConfig:INotifyPropertyChanged
	{
		public bool UseManualProxy { get; set; }

        public bool UseWiredProxy { get; set; }

		public bool UseAuthentication { get; set; }

		public string ProxyServer { get; set; }

		public string ProxyPort { get; set; }

		public string ProxyUser { get; set; }

		public string ProxyDomain { get; set; }

		public string ProxyPassword { get; set; }

		public string BondID { get; set; }

		public event PropertyChangedEventHandler PropertyChanged;
		private void NotifyPropertyChanged(string property)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(property));
			}
		}
        public ProxyConfig()
        {
        }


        /// <summary>
        /// Parameter order differs from property order: bondID comes third, before the server and
        /// port, so positional calls must follow this list.
        /// </summary>
        public ProxyConfig(
			bool proxyEnabled,
            bool isWiredProxy,
			string bondID,
			string proxyServer, 
			string proxyPort,
			bool authFlag,
			string userName,
			string pwd)
		{
			UseManualProxy = proxyEnabled;
            UseWiredProxy = isWiredProxy;
            ProxyServer = proxyServer;
			ProxyPort = proxyPort;
			UseAuthentication = authFlag;
			ProxyUser = userName;
			ProxyPassword = pwd;
			BondID = bondID;
		}
	}
}
