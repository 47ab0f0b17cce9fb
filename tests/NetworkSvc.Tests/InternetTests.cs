/*
 * Checks how NTFacility.canAccessInternet reads the answer of the local test site that the default
 * proxy points at. The expected site text means access, any other page means a captive portal, and
 * a request for proxy credentials means limited access. It also checks that a request sent from a
 * named local address does not change where later requests come from.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using BrinoZo;
using ServiceOS.NetworkSvc;
using Stubs;
using Xunit;

namespace NetworkSvc.Tests
{
    [Collection(Host.Name)]
    public class InternetTests
    {
        [Fact]
        public void TheSiteTextMeansInternetAnotherPageAPortalAnd407ALimitedProxy()
        {
            Assert.True(NTFacility.canAccessInternet());
            Assert.True(NTFacility.canAccessInternet(out InternetState state));
            // A successful check leaves the state at UNKNOWN; only the failing cases below set
            // PORTAL or LIMITED.
            Assert.Equal(InternetState.UNKNOWN, state);
            try
            {
                Host.Site.Page = "<html>Welcome! Please log in</html>";
                List<string> log = new List<string>();
                Assert.False(NTFacility.canAccessInternet(null, log));
                // The portal case adds exactly one entry to the log list that is passed in.
                Assert.Single(log);
                Assert.False(NTFacility.canAccessInternet(out state));
                Assert.Equal(InternetState.PORTAL, state);

                // The site text is restored first, so the credential request is the only reason
                // the next check can fail.
                Host.Site.Page = ConnectTestSite.SiteText;
                Host.Site.AskForCredentials = true;
                Assert.False(NTFacility.canAccessInternet(out state));
                Assert.Equal(InternetState.LIMITED, state);
            }
            finally
            {
                Host.Site.Page = ConnectTestSite.SiteText;
                Host.Site.AskForCredentials = false;
            }
        }

        [Fact]
        public void ARequestLeavesFromTheAddressItNamesAndALaterOneWithoutFromTheDefault()
        {
            Assert.True(NTFacility.canAccessInternet(IPAddress.Parse("127.0.0.2")));
            // Requests that reached the site from loopback are counted, so a rise shows the
            // parameterless call no longer leaves from 127.0.0.2.
            int before = Host.Site.Clients.Count(a => a.Equals(IPAddress.Loopback));
            Assert.True(NTFacility.canAccessInternet());
            Assert.True(Host.Site.Clients.Count(a => a.Equals(IPAddress.Loopback)) > before);
        }
    }
}
