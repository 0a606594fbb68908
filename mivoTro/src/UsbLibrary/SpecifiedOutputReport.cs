/*
 * Fills the report buffer for sending. Byte 0 is set to 0, byte 1 holds the data length, and the
 * data starts at byte 2.
 */
using System;
using System.Runtime.InteropServices; // Marshall
using UsbLibrary;

namespace UsbLibrary
{
    public class SpecifiedOutputReport:OutputReport
    {
        public SpecifiedOutputReport(HIDDevice oDev):base(oDev)
        {
        }
        public bool SendData(byte[] data)
        {
            byte[] buff = Buffer;
            int n = (buff.Length - 2 > data.Length) ? data.Length : buff.Length - 2;
            buff[0] = 0;	// ISP 0x0c or Other 0x00
            // This stores the full data length, even when fewer bytes are copied.
            buff[1] = (byte)data.Length;
            for(int i = 0; i < n; i++) buff[i + 2] = data[i];
            // Returns false when the data is longer than the buffer length minus 2.
            if(buff.Length - 2 < data.Length) return false; else return true;
        }
    }
}
