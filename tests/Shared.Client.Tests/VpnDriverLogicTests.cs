using System.Linq;
using Shared.Base.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic;
using Shared.Proxy;
using Xunit;

namespace Shared.Client.Tests
{
    /// <summary>
    /// From a sign-in at the stand-in controller to tunnels up at its gateways, through the site
    /// status provider, the driver logic and the device.
    /// </summary>
    public class VpnDriverLogicTests : IClassFixture<GatewayTests.StandIn>
    {
        private readonly GatewayTests.StandIn _standIn;

        public VpnDriverLogicTests(GatewayTests.StandIn standIn)
        {
            _standIn = standIn;
        }

        [Fact]
        public void SignedInSites_AreDeployedAndReportedConnected()
        {
            var client = new ControllerClient();
            var loginData = client.SignIn(_standIn.Controller, "Local", "alice", "alice-pw");
            var device = new ProxyVpnDevice();
            var siteStatusProvider = new SiteStatusProviderFactory(client.Tokens, client.Api).Create(loginData);
            var driver = new VpnDriverLogicFactory(device, client.Certificates).Create(siteStatusProvider);
            SessionDetailsContract sessionDetails = null;
            driver.OnVpnDriverSettingsChanged += details => sessionDetails = details;
            // Requesting the site configuration starts the flow; the driver only acts when Process
            // is called inside the wait loop.
            siteStatusProvider.UpdateSiteConfig();

            // Polls until the driver is running and exactly two sites report "Up", with a limit of
            // 20 passed to WaitFor.
            ProxyVpnDeviceTests.WaitFor(() =>
            {
                driver.Process(Time.GetTimeInSecondsSinceStart());
                return driver.Status == LogicStatus.Running && siteStatusProvider.Sites.Statuses.Count(s => s.Value.Status == "Up") == 2;
            }, 20);
            // One more Process lets the settings-changed event carry the final connected state
            // into sessionDetails.
            driver.Process(Time.GetTimeInSecondsSinceStart());

            Assert.True(sessionDetails.Connected);
            Assert.Equal("10.10.255.2", sessionDetails.Ip4);
            Assert.Equal("fd00:20::2", sessionDetails.Ip6);
            Assert.Equal("Site A", SdpProxyWrapper.RouteLookup(ProxyVpnDeviceTests.ProxyOf(device), "10.10.0.1"));

            driver.Dispose();
            // Disposal is asynchronous toward the gateways, so the test waits until each
            // connection's tunnel collection is empty.
            ProxyVpnDeviceTests.WaitFor(() => _standIn.Gateways.Connections.Values.All(tunnels => tunnels.IsEmpty));
        }
    }
}
