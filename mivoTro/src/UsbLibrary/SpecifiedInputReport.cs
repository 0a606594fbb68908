/*
 * Keeps the received report buffer and returns its payload. Byte 1 holds the payload length, and
 * the payload starts at byte 2.
 */
using System;
using UsbLibrary;
using System.Runtime.InteropServices; // Marshall

namespace UsbLibrary
{
    public class SpecifiedInputReport:InputReport
    {
        private byte[] arrData;
        public SpecifiedInputReport(HIDDevice oDev):base(oDev)
        {
        }
        public override void ProcessData()
        {
            arrData = Buffer;
        }
        #region プロパティ
        public byte[] Data
        {
            get
            {
                // arrData is null until ProcessData has run. A length byte larger than the buffer
                // length minus 2 makes the copy throw.
                byte[] dat = new byte[arrData[1]];
                for(int i = 0; i < dat.Length; i++) dat[i] = arrData[i + 2];
                return dat;
            }
        }
        #endregion
    }
}
