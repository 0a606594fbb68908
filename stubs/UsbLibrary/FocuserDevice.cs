/*
 * Stand-in for the focuser controller board at the other end of the USB cable. It speaks the
 * protocol of the controller window: payload 0x01 + target steps (4 bytes little-endian) moves,
 * 0x82 asks for a status report, anything else is a bad command. Acknowledgements are
 * [0x01, command, result]; status reports are [0x02, position (4 bytes LE), flags (bit 0 origin
 * known, bit 1 moving), temperature x 10 (2 bytes LE signed)]. The motor moves at a steady rate,
 * within the stroke, and the temperature falls slowly from 15 degrees.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace UsbLibrary
{
    public class FocuserDevice
    {
        public static readonly FocuserDevice Attached = new FocuserDevice();

        private const int span = 192307;        // steps of the whole stroke
        private const int rate = 18000;         // steps per second
        private const int tick = 100;           // ms between status reports while moving

        private readonly object sync = new object();
        private readonly List<HIDDevice> hosts = new List<HIDDevice>();
        private readonly int started = Environment.TickCount;
        private Timer motor;
        private int position;
        private int target;
        private bool moving;

        internal void Attach(HIDDevice host)
        {
            lock (sync) hosts.Add(host);
        }

        internal void Detach(HIDDevice host)
        {
            lock (sync) hosts.Remove(host);
        }

        // Takes one output report [0, length, payload...] and answers it a little later, as the
        // board does.
        internal void Write(byte[] buffer, HIDDevice from)
        {
            byte[] payload = new byte[Math.Min(buffer[1], buffer.Length - 2)];
            Array.Copy(buffer, 2, payload, 0, payload.Length);
            ThreadPool.QueueUserWorkItem(delegate { Command(payload, from); });
        }

        private void Command(byte[] payload, HIDDevice from)
        {
            if (payload.Length == 0) return;
            byte command = payload[0];
            if (command == 0x01 && payload.Length >= 5)
            {
                lock (sync)
                {
                    target = Math.Max(0, Math.Min(span, BitConverter.ToInt32(payload, 1)));
                    moving = true;
                    if (motor == null) motor = new Timer(Step, null, tick, tick);
                }
                Send(new byte[] { 0x01, command, 0 }, from);
            }
            else if (command == 0x82)
            {
                Send(Status(), from);
            }
            else if ((command & 0x80) == 0)
            {
                Send(new byte[] { 0x01, command, 2 }, from);
            }
        }

        private void Step(object state)
        {
            lock (sync)
            {
                int delta = rate * tick / 1000;
                if (Math.Abs(target - position) <= delta)
                {
                    position = target;
                    moving = false;
                    motor.Dispose();
                    motor = null;
                }
                else
                {
                    position += Math.Sign(target - position) * delta;
                }
            }
            Send(Status(), null);
        }

        private byte[] Status()
        {
            byte[] report = new byte[8];
            lock (sync)
            {
                report[0] = 0x02;
                BitConverter.GetBytes(position).CopyTo(report, 1);
                report[5] = (byte)(1 | (moving ? 2 : 0));
            }
            double temperature = 15.0 - (Environment.TickCount - started) / 600000.0;
            BitConverter.GetBytes((short)Math.Round(temperature * 10)).CopyTo(report, 6);
            return report;
        }

        // Frames a payload as an input report and hands it to one host, or to every host.
        private void Send(byte[] payload, HIDDevice to)
        {
            byte[] buffer = new byte[65];
            buffer[1] = (byte)payload.Length;
            payload.CopyTo(buffer, 2);
            List<HIDDevice> targets;
            lock (sync) targets = to != null ? new List<HIDDevice> { to } : new List<HIDDevice>(hosts);
            foreach (HIDDevice host in targets) host.Read((byte[])buffer.Clone());
        }
    }
}
