using System.ServiceProcess;
using BrinoZo;
using Xunit;

namespace NetworkSvc.Tests
{
    [Collection(Host.Name)]
    public class WlanServiceTests
    {
        [Fact]
        public void TheManagerOpensTheWlanClientOnceTheServiceRuns()
        {
            Assert.True(NTFacility.isNTServcieAvailable());
            Assert.Single(NTManager.Instance.GetWirelessDevices().Result);
            Assert.True(NTManager.Instance.IsWlanInterfacesInitialized);
        }

        [Fact]
        public void WaitingForAStoppedServiceTimesOut()
        {
            ServiceController service = new ServiceController("wlansvc");
            service.Stop();
            try
            {
                Assert.False(NTFacility.isNTServcieAvailable());
                Assert.False(NTFacility.waitForNTService(5000000));
            }
            finally
            {
                service.Start();
            }
            Assert.True(NTFacility.waitForNTService(5000000));
        }
    }
}
