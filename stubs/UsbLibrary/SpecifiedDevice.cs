/*
 * Stand-in for the USB HID library's device class and port component (see HIDDevice.cs). The port
 * finds the focuser controller stand-in, opens it, and raises the data events of UsbDfine.cs; every
 * report passes through the project's SpecifiedOutputReport and SpecifiedInputReport framing.
 */
using System;
using System.ComponentModel;

namespace UsbLibrary
{
    public delegate void DataRecievedEventHandler(object sender, DataRecievedEventArgs args);
    public delegate void DataSendEventHandler(object sender, DataSendEventArgs args);

    public class SpecifiedDevice : HIDDevice
    {
        public event DataRecievedEventHandler DataRecieved;
        public event DataSendEventHandler DataSend;

        internal SpecifiedDevice(FocuserDevice device)
        {
            Open(device);
        }

        public override InputReport CreateInputReport()
        {
            return new SpecifiedInputReport(this);
        }

        public void SendData(byte[] data)
        {
            SpecifiedOutputReport oRep = new SpecifiedOutputReport(this);
            oRep.SendData(data);
            Write(oRep);
            if (DataSend != null) DataSend(this, new DataSendEventArgs(data));
        }

        protected override void HandleDataReceived(InputReport oInRep)
        {
            if (DataRecieved != null) DataRecieved(this, new DataRecievedEventArgs(((SpecifiedInputReport)oInRep).Data));
        }
    }

    public class UsbHidPort : Component
    {
        private SpecifiedDevice specified_device;

        public event DataRecievedEventHandler OnDataRecieved;
        public event DataSendEventHandler OnDataSend;

        public SpecifiedDevice SpecifiedDevice { get { return specified_device; } }

        // Opens the focuser controller when it is attached; it always is here.
        public void CheckDevicePresent()
        {
            if (specified_device != null) return;
            specified_device = new SpecifiedDevice(FocuserDevice.Attached);
            specified_device.DataRecieved += delegate(object sender, DataRecievedEventArgs args)
            {
                if (OnDataRecieved != null) OnDataRecieved(this, args);
            };
            specified_device.DataSend += delegate(object sender, DataSendEventArgs args)
            {
                if (OnDataSend != null) OnDataSend(this, args);
            };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && specified_device != null)
            {
                specified_device.Dispose();
                specified_device = null;
            }
            base.Dispose(disposing);
        }
    }
}
