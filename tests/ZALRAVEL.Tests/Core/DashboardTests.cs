using System.Linq;
using Xunit;
using ZALRAVEL.Models;

namespace ZALRAVEL.Tests.Core
{
    /// <summary>
    /// The dashboard's homes (Dashboard.RefreshHomes): one home per device group, sorted by name whatever the
    /// order of the devices, and a home left with no device goes.
    /// </summary>
    public class DashboardTests
    {
        [Fact]
        public void HomesAreSortedByName_AndAnEmptiedHomeGoes()
        {
            CoreSetup.Fresh();
            var dashboard = new Dashboard();
            var sea = CoreSetup.Chrono("c00000000001", "Sea");
            CoreSetup.Chrono("c00000000002", "City");
            dashboard.RefreshHomes();
            Assert.Equal(new[] { "City", "Sea" }, dashboard.Homes.Select(h => h.Name));

            // The only device of "Sea" moves to "City": the emptied home goes.
            sea.UserChangeDeviceGroup("City");
            dashboard.RefreshHomes();
            Assert.Equal(new[] { "City" }, dashboard.Homes.Select(h => h.Name));
            Assert.Equal(3, dashboard.Homes[0].Devices.Count);
        }
    }
}
