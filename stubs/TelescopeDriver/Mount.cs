/*
 * Stand-in for a telescope mount driver, which is a device driver not here. Mount implements
 * ITelescope and keeps the state that its members set and report: connection, the axis and guide
 * direction chosen by name, guide rates, pulse guiding for the given interval, and the axis rate.
 * Chooser implements IUtilities and answers this driver's id for the telescope device type.
 */
using System;
using mivoTro;

namespace TelescopeDriver
{
    public class Mount : ITelescope, IDisposable
    {
        private static readonly string[] axes = { "axisPrimary", "axisSecondary", "axisTertiary" };
        private static readonly string[] guides = { "guideNorth", "guideSouth", "guideEast", "guideWest" };
        private readonly string id;
        private int guide_end = 0;
        private double[] axis_rate = new double[3];

        public Mount(string id)
        {
            this.id = id;
            GuideRateRightAscension = 0.002089;
            GuideRateDeclination = 0.002089;
        }

        public int Direction { set; get; }
        public int GDirection { set; get; }
        public bool Connected { set; get; }
        public bool has_telescope { get { return !string.IsNullOrEmpty(id); } }
        public bool CanPulseGuide { get { return true; } }
        public bool AtPark { get { return false; } }
        public bool IsPulseGuiding { get { return Environment.TickCount - guide_end < 0; } }
        public double GuideRateRightAscension { set; get; }
        public double GuideRateDeclination { set; get; }

        public void GuideDirections(string name)
        {
            GDirection = Array.IndexOf(guides, name);
        }

        public void TelescopeAxes(string name)
        {
            Direction = Array.IndexOf(axes, name);
        }

        // Guides in GDirection for interval milliseconds.
        public void PulseGuide(int interval)
        {
            guide_end = Environment.TickCount + interval;
        }

        public void MoveAxis(double rate)
        {
            axis_rate[Direction] = rate;
        }

        public void Dispose()
        {
            Connected = false;
        }
    }

    public class Chooser : IUtilities, IDisposable
    {
        public Chooser()
        {
            DeviceType = "Telescope";
        }

        public string DeviceType { set; get; }

        // The chosen driver's id: this one for a telescope, none for other devices.
        public string Choose(string driver_ID)
        {
            return DeviceType == "Telescope" ? typeof(Mount).FullName : "";
        }

        public void Dispose()
        {
        }
    }
}
