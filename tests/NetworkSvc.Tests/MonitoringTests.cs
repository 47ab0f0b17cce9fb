/*
 * Checks NTManager's status notifications. Handlers registered singly or through a list get the
 * local CONNECTED event of a join, a handler registered twice gets it only once, and an
 * unregistered handler gets nothing more. The internet status follows the test site's answer.
 * After Dispose no status is reported; that test runs in the last collection because the manager
 * is process-wide.
 */
using System.Collections.Generic;
using System.Linq;
using BrinoZo;
using ServiceOS.NetworkSvc;
using Xunit;

namespace NetworkSvc.Tests
{
    [Collection(Host.Name)]
    public class MonitoringTests
    {
        [Fact]
        public void RegisteredHandlersGetEachLocalStatusOnceUntilUnregistered()
        {
            NTManager manager = NTManager.Instance;
            // once registers itself in its constructor and again below, so a count of one shows a
            // duplicate registration is ignored; listed is registered only through the list
            // overload.
            Recorder once = new Recorder(), listed = new Recorder(false);
            manager.RegisterStatusNotificationEvent(once.Handle);
            manager.RegisterStatusNotificationEvent(new List<NTManager.NTStatusEventHandler> { listed.Handle });
            try
            {
                Host.Join("Watch8");
                Assert.True(listed.Saw(NTStatusType.Local, ConnectivityState.CONNECTED, "Watch8"));
                Assert.Equal(1, once.Count(NTStatusType.Local, ConnectivityState.CONNECTED, "Watch8"));
                Assert.Equal(ConnectivityState.CONNECTED, manager.GetConnectionState(NICType.WIRELESS, NTStatusType.Local));
                Assert.True(manager.IsConnected(NTStatusType.Local));

                manager.UnRegisterStatusNotificationEvent(once.Handle);
                int seen = once.Events.Count;
                manager.CheckLocalNetwork();
                // The manual check must reach the remaining handler marked as Manual, which also
                // proves the check ran before once's count is compared.
                Assert.True(Host.WaitFor(() => listed.Events.Any(e => e.Source == NotificationSource.Manual)));
                Assert.Equal(seen, once.Events.Count);
            }
            finally
            {
                once.Dispose();
                listed.Dispose();
            }
        }

        [Fact]
        public void TheInternetStatusFollowsWhatTheTestSiteAnswers()
        {
            NTManager manager = NTManager.Instance;
            using (Recorder recorder = new Recorder())
            {
                Host.Join("Online8");
                // The internet check is started by hand after the join, so its CONNECTED event can
                // be awaited directly.
                manager.CheckInternetNetwork();
                Assert.True(recorder.Saw(NTStatusType.Internet, ConnectivityState.CONNECTED, "Online8"));
                Assert.True(Host.WaitFor(() => manager.IsConnected(NTStatusType.Internet)));

                // Any page other than the site text counts as a portal, as in InternetTests.
                Host.Site.Page = "<html>Sign in to the hotel network</html>";
                try
                {
                    manager.CheckInternetConnectivity(NotificationSource.Manual);
                    Assert.True(recorder.Saw(NTStatusType.Internet, ConnectivityState.PORTAL, "Online8"));
                    Assert.True(Host.WaitFor(() => manager.GetConnectionState(NICType.WIRELESS, NTStatusType.Internet) == ConnectivityState.PORTAL));
                }
                finally
                {
                    // The site text is put back even on failure, because later tests expect the
                    // site to mean internet access.
                    Host.Site.Page = Stubs.ConnectTestSite.SiteText;
                }
            }
        }
    }

    [Collection(Host.AfterDispose)]
    public class DisposeTests
    {
        [Fact]
        public void ADisposedManagerReportsNoMoreStatus()
        {
            using (Recorder recorder = new Recorder())
            {
                NTManager.Instance.Dispose();
                Host.Join("Gone8");
                // A two-second wait is enough here, since the event is expected never to arrive.
                Assert.False(recorder.Saw(NTStatusType.Local, ConnectivityState.CONNECTED, "Gone8", 2));
            }
        }
    }
}
