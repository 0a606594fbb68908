/*
 * Sends one data report over USB HID up to three times. After each send it polls for about 100 ms
 * for a matching response in ctrl.resarray, holding ctrl.resarrayinuse while scanning. A matched
 * response is removed, and its second body byte becomes the answer. The answer, or the lack of
 * one, is mapped to a message passed to setLCD subscribers. If the device disappears between
 * attempts, it returns without raising anything.
 */
using System;
using System.Threading;
using UsbLibrary;
using System.Windows.Forms;

namespace mivoTro
{
    //LCDから送られてくる応答を処理
    class sendthread
    {
        byte[] data;
        UsbHidPort usb;
        Controller ctrl;
        /// <summary>
        /// Private backing delegate; setLCD exposes only add and remove.
        /// </summary>
        private event SetText ac;
        internal event SetText setLCD
        {
            add
            {
                ac += value;
            }
            remove
            {
                ac -= value;
            }
        }
        /// <summary>
        /// 0xFF means no answer yet; any other value ends the retry loop.
        /// </summary>
        byte ans = 0xFF;

        /// <summary>
        /// Number of send attempts.
        /// </summary>
        const int errors = 3;
        internal sendthread(Controller ctrl, UsbHidPort usb,byte[] data)
        {
            this.ctrl = ctrl;
            this.usb=usb;
            this.data=data;
        }
        internal void send()
        {
    		if (usb.SpecifiedDevice != null)
            {
                for (int cc = 0; cc < errors; cc++)
                {
                    // Send time in ticks; responses stamped before it are ignored.
                    int LogPos = System.Environment.TickCount;

                    if (usb.SpecifiedDevice != null)
                    {
                        usb.SpecifiedDevice.SendData(data);
                    }
                    else
                    {
                        return;
                    }
                    // Waits while under 100 ms have passed and no answer came, sleeping 50 ms per
                    // pass; DoEvents keeps the UI processing messages meanwhile.
                    while ((System.Environment.TickCount - LogPos < 100) && ans == 0xff)
                    {
                        System.Threading.Thread.Sleep(50);
                        Application.DoEvents();
                        try
                        {
                            // Errors are swallowed. Release sits in its own try because
                            // ReleaseMutex throws when this thread does not own the mutex, for
                            // example if WaitOne failed.
                            ctrl.resarrayinuse.WaitOne();
                            for (int ccc = 0; ccc < ctrl.resarray.Count; ccc++)
                            {
                                response res = (response)ctrl.resarray[ccc];
                                // A match has header 0x01, echoes the sent command byte and is not
                                // older than this send.
                                if (res.header == 0x01 && res.body[0] == data[0] && res.tick >= LogPos)
                                {
                                    ans = res.body[1];
                                    // Removing the response stops it from matching a later send,
                                    // and break ends the scan.
                                    ctrl.resarray.RemoveAt(ccc);
                                    break;
                                }
                            }
                        }
                        catch
                        {
                        }
                        finally
                        {
                            try
                            {
                                ctrl.resarrayinuse.ReleaseMutex();
                            }
                            catch
                            {
                            }
                        }
                    }

                    if (ans != 0xff)
                    {
                        break;
                    }
                }

                string reason = "";
                switch (ans)
                {
                    // When the LCD text is not blank, a single space is raised; otherwise nothing
                    // is.
                    case 0://解除
                        reason = ctrl.lcdTEXT.Text;
                        if (reason.Trim() != "")
                        {
                            reason = " ";
                        }
                        else
                        {
                            reason = "";
                        }
                        break;
                    case 1://LCDがコントローラでつかわれている
                        reason = ctrl.LC.get_massage("*コントローラ*%r%n作業中");
                        break;
                    case 2://不正なコマンド
                        reason = ctrl.LC.get_massage("*  コマンド  *%r%nエラー");
                        break;
                    default://タイムアウト
                        // Reported only for commands whose high bit is clear and that are not
                        // 0x08.
                        if ((data[0] & 0x80) == 0 && (data[0] != 0x08))
                        {
                            reason = ctrl.LC.get_massage("*コントローラ*%r%n無応答");
                        }
                        break;
                }
                // Raised only for a non-empty reason with at least one subscriber.
                if (reason != "" && ac != null)
                {
                    ac(reason);
                }
            }
        }
    }
}
