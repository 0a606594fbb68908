/*
 * Runs the controller window against the in-process USB focuser. A move to 1.5 mm is polled until
 * it settles, then the display is read for position and temperature. sendthread turns a refused
 * command, and an answer that never arrives, into display messages. The output report is filled up
 * to its size limit.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using mivoTro;
using UsbLibrary;
using Xunit;

namespace mivoTro.Tests
{
    public class ControllerTests
    {
        /// <summary>
        /// Both checks are needed: while moving, the position passes through in-between values, up
        /// to 1800 steps per 100 ms tick.
        /// </summary>
        static bool At(Controller c, double mm)
        {
            return !c.setval.moving && Math.Abs(c.setval.Dcurrent_position - mm) < 0.001;
        }

        [Fact]
        public void Controller_moves_and_shows_position_and_temperature()
        {
            using (Focuser f = Ui.NewFocuser())
            {
                f.toolStrip1.Items["controllerbtn"].PerformClick();
                Controller c = f.ctrl;
                Assert.NotNull(c);
                // The first status report carries a temperature near 15 degrees, so a nonzero
                // Temp1 shows that one report has arrived.
                Ui.Pump(() => c.setval.Temp1 != 0, 2000);
                Assert.True(c.setval.is_org);
                Ui.Find<NumericUpDown>(c, "target").Value = 1.5M;
                Ui.Find<Button>(c, "movebtn").PerformClick();
                Assert.Empty(c.resarray);
                // 28846 steps at 18000 steps per second take about 1.6 s, well within the 10 s
                // allowed.
                Ui.Pump(() => At(c, 1.5), 10000);
                Assert.True(At(c, 1.5));
                // 1.5 mm equals 28846 steps, about 19231 steps per millimetre.
                Assert.Equal(28846, c.setval.current_position);
                Ui.Pump(() => c.lcdTEXT.Text.StartsWith("POS 1.500 mm"), 1000);
                // The temperature pattern allows 10.0 to 19.9 degrees; the device starts at 15 and
                // falls one degree every ten minutes.
                Assert.Matches(@"^POS 1\.500 mm\r\nTEMP 1\d\.\d C$", c.lcdTEXT.Text);
                f.toolStrip1.Items["controllerbtn"].PerformClick();
                Ui.Pump(() => f.ctrl == null, 1000);
                Assert.Null(f.ctrl);
            }
        }

        [Fact]
        public void Send_reports_a_bad_command_and_a_missing_answer_on_the_lcd()
        {
            using (Focuser f = Ui.NewFocuser())
            using (UsbHidPort other = new UsbHidPort())
            {
                Controller c = new Controller(f);
                string reason = null;
                // 0x05 is not a move, and its high bit is clear, so the device answers with result
                // 2, which is shown as a command error.
                sendthread bad = new sendthread(c, c.usb, new byte[] { 0x05 });
                bad.setLCD += s => reason = s;
                bad.send();
                Assert.Equal("*  COMMAND  *\r\nERROR", reason);

                // Answers that go to another port never reach this controller.
                other.CheckDevicePresent();
                // The device replies only to the port that wrote, so the answer goes to the other
                // port and c never hears it.
                sendthread lost = new sendthread(c, other, new byte[] { 0x05 });
                lost.setLCD += s => reason = s;
                lost.send();
                Assert.Equal("*CONTROLLER*\r\nNO ANSWER", reason);
                c.Close();
            }
        }

        [Fact]
        public void Output_report_holds_what_fits_after_its_two_header_bytes_and_refuses_more()
        {
            using (UsbHidPort port = new UsbHidPort())
            {
                port.CheckDevicePresent();
                SpecifiedOutputReport report = new SpecifiedOutputReport(port.SpecifiedDevice);
                // The buffer holds 65 bytes: a report ID byte, a length byte, then at most 63
                // bytes of payload.
                Assert.True(report.SendData(new byte[report.Buffer.Length - 2]));
                Assert.False(report.SendData(new byte[report.Buffer.Length - 1]));
                Assert.False(report.SendData(new byte[report.Buffer.Length + 5]));
            }
        }
    }
}
