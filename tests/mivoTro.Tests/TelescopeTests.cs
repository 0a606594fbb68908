/*
 * Checks the Utilities and Telescope wrappers against TelescopeDriver.dll from the test folder.
 * The first test calls every member once. The second lets earlier wrappers be finalized and checks
 * that a live pair still reaches the driver.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using mivoTro;
using Xunit;

namespace mivoTro.Tests
{
    public class TelescopeTests
    {
        [Fact]
        public void Every_member_reaches_the_driver()
        {
            string dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TelescopeDriver.dll");
            Utilities util = new Utilities(dll);
            util.DeviceType = "Focuser";
            Assert.Equal("Focuser", util.DeviceType);
            // With DeviceType "Focuser" this driver offers no device, so Choose returns an empty
            // id.
            Assert.Equal("", util.Choose(""));
            util.DeviceType = "Telescope";
            string id = util.Choose("");
            Assert.Equal("TelescopeDriver.Mount", id);

            Telescope scope = new Telescope(dll, id);
            Assert.True(scope.has_telescope);
            Assert.True(scope.CanPulseGuide);
            Assert.False(scope.AtPark);
            scope.Connected = true;
            Assert.True(scope.Connected);
            scope.GuideRateRightAscension = 0.004;
            scope.GuideRateDeclination = 0.003;
            Assert.Equal(0.004, scope.GuideRateRightAscension);
            Assert.Equal(0.003, scope.GuideRateDeclination);
            // Worked example: "guideEast" sets GDirection to 2 and "axisSecondary" sets Direction
            // to 1; both can also be set as plain numbers.
            scope.GuideDirections("guideEast");
            Assert.Equal(2, scope.GDirection);
            scope.TelescopeAxes("axisSecondary");
            Assert.Equal(1, scope.Direction);
            scope.Direction = 0;
            scope.GDirection = 3;
            Assert.Equal(0, scope.Direction);
            Assert.Equal(3, scope.GDirection);
            Assert.False(scope.IsPulseGuiding);
            scope.PulseGuide(2000);
            // The driver reports pulse guiding right after the 2000 ms pulse starts.
            Assert.True(scope.IsPulseGuiding);
            scope.MoveAxis(0.5);
        }

        // Builds wrappers that nothing keeps, so the collector finalizes them.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Dropped(string dll, int count)
        {
            for (int i = 0; i < count; i++)
            {
                new Utilities(dll);
                new Telescope(dll, "TelescopeDriver.Mount");
            }
        }

        [Fact]
        public void A_new_wrapper_links_after_earlier_ones_and_keeps_its_driver_when_they_are_collected()
        {
            string dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TelescopeDriver.dll");
            // Two unreferenced pairs are created before the kept pair, so their finalizers run
            // below while the kept pair is still in use.
            Dropped(dll, 2);
            Utilities util = new Utilities(dll);
            Telescope scope = new Telescope(dll, "TelescopeDriver.Mount");
            Dropped(dll, 0);
            // Collecting and waiting for pending finalizers makes the dropped wrappers finalize
            // before the kept pair is used again.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            util.DeviceType = "Telescope";
            Assert.Equal("TelescopeDriver.Mount", util.Choose(""));
            Assert.True(scope.has_telescope);
        }
    }
}
