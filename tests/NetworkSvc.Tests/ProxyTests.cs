/*
 * Exercises the process-wide ProxyHub. A manual proxy bound to a network's SSID becomes
 * WebRequest.DefaultWebProxy, with its credentials, once that network is joined. Updating the
 * wireless configs keeps the wired one, DisableProxy clears the default proxy, the system proxy is
 * taken from the http_proxy environment variables, and a device keeps the proxy it was given. The
 * proxy server in these configs is the local test site, so requests sent through it still reach
 * the site.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using BrinoZo;
using BrinoZo.Proxy;
using ServiceOS.NetworkSvc;
using Xunit;

namespace NetworkSvc.Tests
{
    [Collection(Host.Name)]
    public class ProxyTests
    {
        private static ProxyConfig Config(string bondId, bool wired = false, string server = "127.0.0.1")
        {
            // Each config points at the test site's port on the given server, with user and secret
            // as credentials; bondId is matched against the SSID, as the BondID checks below show.
            return new ProxyConfig(true, wired, bondId, server, Host.Site.Port.ToString(), true, "user", "secret");
        }

        [Fact]
        public void TheManualProxyOfTheJoinedNetworkBecomesTheDefaultProxyWithItsCredentials()
        {
            ProxyConfig config = Config("Proxy10");
            ProxyHub.Instance.UpdateProxy(new List<ProxyConfig> { config });
            Host.Site.AskForCredentials = true;
            try
            {
                Host.Join("Proxy10");
                // The default proxy is replaced some time after the join, so the test polls until
                // it carries the configured user name.
                Assert.True(Host.WaitFor(() => (WebRequest.DefaultWebProxy as WebProxy)?.Credentials is NetworkCredential credentials && credentials.UserName == "user"));
                Assert.Same(config, ProxyHub.Instance.GetProxy());
                Assert.Same(config, ProxyHub.Instance.GetWirelessProxyConfig());
                Assert.True(NTFacility.canAccessInternet());
                // The site asked for credentials, so seeing user:secret shows the request went
                // through the proxy with the config's credentials.
                Assert.Equal("user:secret", Host.Site.LastCredentials);
            }
            finally
            {
                Host.Site.AskForCredentials = false;
                // The config is replaced by one for an SSID that is not joined; after finally the
                // framework's default proxy must be in place again.
                ProxyHub.Instance.UpdateProxy(new List<ProxyConfig> { Config("Elsewhere10") });
            }
            Assert.Same(Host.DefaultProxy, WebRequest.DefaultWebProxy);
        }

        [Fact]
        public void UpdatingOneKindOfConfigKeepsTheOtherKind()
        {
            ProxyHub hub = ProxyHub.Instance;
            ProxyConfig first = Config("First10"), second = Config("Second10"), wired = Config(string.Empty, true);
            // The config with a blank server is dropped: it is missing from the wireless list and
            // looking up its SSID gives null.
            hub.UpdateProxy(new List<ProxyConfig> { first, second, Config("Blank10", false, " ") });
            // A list holding only a wired config leaves the earlier wireless configs in place.
            hub.UpdateProxy(new List<ProxyConfig> { wired });
            Assert.Equal(new[] { "First10", "Second10" }, hub.GetWirelessProxyConfigs().Select(c => c.BondID).OrderBy(id => id));
            Assert.Same(wired, hub.GetWiredProxyConfig());
            Assert.Same(second, hub.GetWirelessProxyConfigBySSID("Second10"));
            Assert.Null(hub.GetWirelessProxyConfigBySSID("Blank10"));

            ProxyConfig third = Config("Third10");
            // A list of wireless configs replaces all earlier wireless ones but keeps the wired
            // one.
            hub.UpdateProxy(new List<ProxyConfig> { third });
            Assert.Equal(new[] { third }, hub.GetWirelessProxyConfigs());
            Assert.Same(wired, hub.GetWiredProxyConfig());

            // UpdateManualProxyConfig, unlike UpdateProxy, clears the wired config when it is
            // given only a wireless one.
            hub.UpdateManualProxyConfig(new List<ProxyConfig> { first });
            Assert.Null(hub.GetWiredProxyConfig());
        }

        [Fact]
        public void DisableProxyLeavesNoProxyAndTheFrameworkDefaultIsKept()
        {
            ProxyHub hub = ProxyHub.Instance;
            try
            {
                hub.DisableProxy();
                Assert.Null(WebRequest.DefaultWebProxy);
            }
            finally
            {
                // The default proxy is put back by hand because later tests expect the test site's
                // proxy; GetNetDefaultProxy must then return that same object.
                WebRequest.DefaultWebProxy = Host.DefaultProxy;
            }
            Assert.Same(Host.DefaultProxy, hub.GetNetDefaultProxy());
        }

        [Fact]
        public void TheSystemProxyIsGivenForARequestThatGoesThroughIt()
        {
            // Mono takes the system proxy from the environment.
            string[] names = { "http_proxy", "HTTP_PROXY" };
            // Both current values are saved so finally can restore them, including a variable that
            // was unset.
            string[] before = names.Select(Environment.GetEnvironmentVariable).ToArray();
            Uri site = new Uri(Stubs.ConnectTestSite.SiteUrl), proxy = new Uri($"http://127.0.0.1:{Host.Site.Port}/");
            try
            {
                // Both spellings are cleared so that no proxy applies; afterwards only the
                // lower-case one is set.
                Array.ForEach(names, name => Environment.SetEnvironmentVariable(name, null));
                Assert.Null(ProxyHub.Instance.GetSystemProxyByRequest(site));
                Environment.SetEnvironmentVariable("http_proxy", proxy.ToString());
                Assert.Equal(proxy, ((WebProxy)ProxyHub.Instance.GetSystemProxyByRequest(site)).Address);
            }
            finally
            {
                Environment.SetEnvironmentVariable(names[0], before[0]);
                Environment.SetEnvironmentVariable(names[1], before[1]);
            }
        }

        [Fact]
        public void ADeviceKeepsTheProxyItWasGiven()
        {
            NICDevice device = NTManager.Instance.GetWirelessDevices().Result.Single();
            // SetupProxy returns a task; Wait makes sure the proxy is set before it is read.
            device.SetupProxy("127.0.0.1", "8080", "user", "secret").Wait();
            Assert.Equal(new Uri("http://127.0.0.1:8080/"), device.Proxy.Address);
            Assert.Equal("secret", ((NetworkCredential)device.Proxy.Credentials).Password);
            // ResetProxy removes the proxy entirely, leaving null.
            device.ResetProxy();
            Assert.Null(device.Proxy);
        }
    }
}
