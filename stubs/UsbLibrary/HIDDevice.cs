/*
 * Stand-in for the part of the USB HID library that talks to Windows' HID driver, which is not
 * here: a device handle and its input and output reports, with only the members that the
 * project's SpecifiedInputReport, SpecifiedOutputReport, sendthread and Controller use. Reports
 * go to and come from the in-process focuser controller stand-in, FocuserDevice.
 */
using System;

namespace UsbLibrary
{
    public abstract class HIDDevice : IDisposable
    {
        private FocuserDevice device;

        // Report ID byte plus 64 data bytes, as a full-speed HID report.
        public int OutputLength { get { return 65; } }
        public int InputLength { get { return 65; } }

        protected void Open(FocuserDevice device)
        {
            this.device = device;
            device.Attach(this);
        }

        protected void Write(OutputReport oOutRep)
        {
            if (device == null) throw new InvalidOperationException("device closed");
            device.Write(oOutRep.Buffer, this);
        }

        public abstract InputReport CreateInputReport();

        protected virtual void HandleDataReceived(InputReport oInRep)
        {
        }

        // Called by the device with one input report buffer.
        internal void Read(byte[] buffer)
        {
            InputReport report = CreateInputReport();
            report.SetData(buffer);
            HandleDataReceived(report);
        }

        public void Dispose()
        {
            if (device != null) device.Detach(this);
            device = null;
        }
    }

    public abstract class InputReport
    {
        private byte[] buffer = new byte[0];

        public InputReport(HIDDevice oDev)
        {
        }

        public byte[] Buffer { get { return buffer; } }

        public void SetData(byte[] arrData)
        {
            buffer = arrData;
            ProcessData();
        }

        public abstract void ProcessData();
    }

    public abstract class OutputReport
    {
        private byte[] buffer;

        public OutputReport(HIDDevice oDev)
        {
            buffer = new byte[oDev.OutputLength];
        }

        public byte[] Buffer { get { return buffer; } }
    }
}
