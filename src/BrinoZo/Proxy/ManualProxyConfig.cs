/*
 * Holds a current proxy configuration together with a list of proxy configurations, as plain
 * settable properties that can carry property-change notifications.
 */
using System.Collections.Generic;
using System.ComponentModel;


namespace BrinoZo.Proxy
{
	public class ManualProxyConfig : INotifyPropertyChanged
	{
		public ProxyConfig CurrentProxyConfig { get; set; }
		public List<ProxyConfig> ProxyConfigs { get; set; }
		public event PropertyChangedEventHandler PropertyChanged;
		private void NotifyPropertyChanged(string property)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(property));
			}
		}
	}
}
