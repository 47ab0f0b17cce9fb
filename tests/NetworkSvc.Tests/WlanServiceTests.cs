/*
 * Checks that creating NTManager waits for the wlansvc service before it opens the WLAN client.
 * One test stops the service and schedules a restart about a second later. It then checks that the
 * singleton's first access blocked until then, and that a concurrent caller also sees one wireless
 * device. The other test checks that waitForNTService returns false while the service is stopped
 * and true once it runs again.
 */
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading.Tasks;
using BrinoZo;
using Xunit;

namespace NetworkSvc.Tests
{
    [Collection(Host.ManagerStart)]
    public class WlanServiceTests
    {
        [Fact]
        public void TheManagerWaitsForTheServiceBeforeItOpensTheWlanClient()
        {
            ServiceController service = new ServiceController("wlansvc");
            service.Stop();
            Task.Delay(1000).ContinueWith(_ => service.Start());
            // A second caller starts 300 ms in, while the first access is still blocked creating
            // the manager. Both must end up with the same single device.
            Task<int> second = Task.Delay(300).ContinueWith(_ => NTManager.Instance.GetWirelessDevices().Result.Count);
            Stopwatch watch = Stopwatch.StartNew();
            NTManager manager = NTManager.Instance;
            // The instance must not exist yet, so its first access blocks until the restart at
            // about 1000 ms. The 900 ms threshold allows for timer slack.
            Assert.True(watch.ElapsedMilliseconds >= 900, "the manager was made before this test");
            Assert.True(NTFacility.isNTServcieAvailable());
            Assert.Single(manager.GetWirelessDevices().Result);
            Assert.Equal(1, second.Result);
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
                // Restarts wlansvc in finally, so a failing assert does not leave the service
                // stopped for other tests.
                service.Start();
            }
            Assert.True(NTFacility.waitForNTService(5000000));
        }
    }
}
