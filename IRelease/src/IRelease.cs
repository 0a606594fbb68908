/*
 * Declares two contracts with no implementation here: one for a telescope's connection, guide
 * rates, pulse guiding and axis motion, and one that picks a driver from a driver ID string.
 */
namespace mivoTro
{
    public interface ITelescope
    {
        int Direction { set; get; }
        int GDirection { set; get; }
        bool Connected { set; get; }
        bool has_telescope { get; }
        bool CanPulseGuide { get; }
        bool AtPark { get; }
        bool IsPulseGuiding { get; }
        double GuideRateRightAscension { set; get; }
        double GuideRateDeclination { set; get; }
        void GuideDirections(string name);
        void TelescopeAxes(string name);
        void PulseGuide(int interval);
        void MoveAxis(double rate);
    }

    public interface IUtilities
    {
        string DeviceType { set; get; }
        string Choose(string driver_ID);
    }

}
