/*
 * Reports a platform version by creating the COM object registered under progID, handing it to a
 * VBScript engine under the name "ASCOM" and running a small script function that reads its
 * PlatformVersion. The constructor builds everything, Version runs the script, and dispose
 * releases both COM objects; the finalizer also calls dispose.
 */
using System;
using System.Runtime.InteropServices;
using MSScriptControl;

namespace mivoTro
{
    public class check
    {
        private object COM;
        private ScriptControl VBS;
        private string cods;
        private string progID = "DriverHelper2.Util";

        public check()
        {
            // Any failure during setup releases whatever was already created, so both fields end
            // up null and Version later returns "0.0" instead of running the script.
            try
            {
                COM = Activator.CreateInstance(Type.GetTypeFromProgID(progID));
                VBS = new ScriptControlClass();
                VBS.Language = "VBScript";
                VBS.AddObject("ASCOM", COM, false);
                cods = "function Version()\r\n Version = ASCOM.PlatformVersion\r\n end function\r\n";
                VBS.AddCode(cods);
            }
            catch { dispose(); }
        }
        ~check(){ dispose();}

        private void dispose()
        {
            if (VBS != null)
            {
                try { Marshal.ReleaseComObject(VBS); } catch { }
                VBS = null;
            }

            if (COM != null)
            {
                try { Marshal.ReleaseComObject(COM); } catch { }
                COM = null;
            }
        }

        public string Version()
        {
            if (COM == null || VBS == null)
            {
                return "0.0";
            }

            object[] args = new object[0];
            return (string)VBS.Run("Version", ref args);

        }
    }
}
