// Loads a mount driver DLL through Utilities and Telescope, uses each member once and prints what
// comes back. Usage: mono TelescopeExample.exe [driver.dll]; the stand-in driver is the default.
using System;
using System.IO;
using mivoTro;

class Program
{
    static void Main(string[] args)
    {
        // With no argument, the driver is taken as TelescopeDriver.dll in the folder the program
        // was started from, not the current directory.
        string dll = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TelescopeDriver.dll");

        Utilities util = new Utilities(dll);
        util.DeviceType = "Telescope";
        Console.WriteLine("DeviceType = " + util.DeviceType);
        // Choose is passed an empty string, and the id it returns is what the Telescope below is
        // opened with.
        string id = util.Choose("");
        Console.WriteLine("Choose = " + id);

        Telescope scope = new Telescope(dll, id);
        scope.Connected = true;
        Console.WriteLine("Connected = " + scope.Connected);
        Console.WriteLine("has_telescope = " + scope.has_telescope);
        Console.WriteLine("CanPulseGuide = " + scope.CanPulseGuide);
        Console.WriteLine("AtPark = " + scope.AtPark);
        // The guide rates are set first, so the two lines after them show what the driver kept.
        scope.GuideRateRightAscension = 0.004;
        scope.GuideRateDeclination = 0.003;
        Console.WriteLine("GuideRateRightAscension = " + scope.GuideRateRightAscension);
        Console.WriteLine("GuideRateDeclination = " + scope.GuideRateDeclination);
        // The guide direction is chosen by name and read back through GDirection; the axis at 34
        // is read back through Direction.
        scope.GuideDirections("guideWest");
        Console.WriteLine("GDirection = " + scope.GDirection);
        scope.PulseGuide(500);
        Console.WriteLine("IsPulseGuiding = " + scope.IsPulseGuiding);
        scope.TelescopeAxes("axisSecondary");
        Console.WriteLine("Direction = " + scope.Direction);
        scope.MoveAxis(0.5);
        Console.WriteLine("MoveAxis(0.5) done");
        // Direction and GDirection are also settable as plain integers, without going through the
        // name methods.
        scope.Direction = 0;
        scope.GDirection = 1;
        Console.WriteLine("Direction, GDirection = " + scope.Direction + ", " + scope.GDirection);
    }
}
