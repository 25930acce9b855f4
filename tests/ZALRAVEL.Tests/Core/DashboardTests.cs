using System.Linq;
using ApiService.Utility;
using Xunit;
using ZALRAVEL.DataModels;
using ZALRAVEL.Models;

namespace ZALRAVEL.Tests.Core
{
    /// <summary>
    /// The dashboard's homes (Dashboard.RefreshHomes): one home per device group, sorted by name, each starting with
    /// the "+" tile last; a single placeholder home when there is no device.
    /// </summary>
    public class DashboardTests
    {
        private static string[] Names(Dashboard dashboard) => dashboard.Homes.Select(h => h.Name).ToArray();

        [Fact]
        public void HomesFollowTheDeviceGroups()
        {
            var session = CoreSetup.Fresh();
            var dashboard = new Dashboard();

            dashboard.RefreshHomes();
            Assert.Single(dashboard.Homes);
            Assert.True(dashboard.Homes[0].Fake);
            Assert.Equal(ApiUtility.GetHomeFakeName(CoreApp.Customer), dashboard.Homes[0].Name);

            var sea = CoreSetup.Chrono("c00000000001", "Sea");
            var city1 = CoreSetup.Chrono("c00000000002", "City");
            var city2 = CoreSetup.Chrono("c00000000003", "City");
            dashboard.RefreshHomes();

            Assert.Equal(new[] { "City", "Sea" }, Names(dashboard));
            Assert.All(dashboard.Homes, h => Assert.IsType<AddDeviceIot>(h.Devices.Last()));
            Assert.Equal(new[] { city1.DMAC, city2.DMAC }, dashboard.Homes[0].Devices.SkipLast(1).Select(d => d.DMAC).OrderBy(m => m));
            Assert.Equal(sea.DMAC, dashboard.Homes[1].Devices[0].DMAC);

            // The only device of "Sea" moves to "City": the emptied home goes.
            sea.UserChangeDeviceGroup("City");
            dashboard.RefreshHomes();
            Assert.Equal(new[] { "City" }, Names(dashboard));
            Assert.Equal(4, dashboard.Homes[0].Devices.Count);

            session.Gateways.Clear();
            dashboard.RefreshHomes();
            Assert.Single(dashboard.Homes);
            Assert.True(dashboard.Homes[0].Fake);
        }
    }
}
