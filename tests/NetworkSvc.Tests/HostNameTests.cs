/*
 * Writes the host name through both NTFacility and Wired, reads it back through Wired, and checks
 * that a whitespace-only or empty name is refused and leaves the previous name in place.
 */
using BrinoZo;
using Xunit;

namespace NetworkSvc.Tests
{
    [Collection(Host.Name)]
    public class HostNameTests
    {
        [Fact]
        public void TheHostNameIsWrittenAndReadBackAndABlankNameIsRefused()
        {
            Assert.True(NTFacility.setHostName("host-twelve"));
            Assert.Equal("host-twelve", Wired.GetHostname());
            Assert.True(Wired.SetHostname("host-twelve-b"));
            Assert.Equal("host-twelve-b", Wired.GetHostname());

            Assert.False(NTFacility.setHostName(" "));
            Assert.False(Wired.SetHostname(""));
            Assert.Equal("host-twelve-b", Wired.GetHostname());
        }
    }
}
