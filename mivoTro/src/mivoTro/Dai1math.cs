/*
 * Static helpers for the focuser: they locate the add-in and settings folders, fit the focus curve
 * by least squares, paint single pixels of a locked 24-bit bitmap, play sounds, and fire a camera
 * release through an add-in. Virtual_shutter ties these together by building the add-in path from
 * addin_path, naming the release object with Name.foldername, and playing the shutter sound
 * through Sound. The static player is the only shared state, and it holds at most one sound.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace mivoTro
{
    /// <summary>
    /// 狼使用の数学と特殊関数
    /// </summary>
    public class Dai1math
    {
        private static System.Media.SoundPlayer player;
        /// <summary>
        /// パスを得る
        /// </summary>
        public static string app_path()
        {
            return Application.StartupPath;
        }
        /// <summary>
        /// addins フォルダへのパスを得る
        /// </summary>
        public static string addin_path()
        {
            string path = app_path();

            // An addins folder beside the executable is preferred. Otherwise the last folder of
            // the startup path is dropped, so D:\work\bin gives D:\work\bin_garvilor\addins, and
            // that fallback path is not checked.
            System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(path + "\\addins");
            if (di.Exists) return path + "\\addins";

            path = path.Substring(0, path.LastIndexOf("\\"));
            return path + "\\bin_garvilor\\addins";
        }
        /// <summary>
        /// XMLファイルのパスを得る
        /// </summary>
        public static string xml_path()
        {
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "\\" + Name.foldername();
        }
        /// <summary>
        /// 最小二乗法。球面鏡専用
        /// </summary>
        public static void GLS(double[,] D, out double a, out double b, out double c)
        {
            // D holds one (x, y) pair per row, so with two columns D.Length / 2 is the row count.
            // The sums are the moments of the normal equations for y = a x² + b x + c.
            int R = D.Length / 2;
            double xx = 0, x3 = 0, xx2 = 0, x1 = 0, xy = 0, x1y = 0, y1 = 0;
            int r;

            for (r = 0; r < R; r++)
            {
                xx  += Math.Pow(D[r, 0], 4.0);
                x3  += Math.Pow(D[r, 0], 3.0);
                xx2 += Math.Pow(D[r, 0], 2.0);
                x1  += D[r, 0];
                xy  += D[r, 1] * Math.Pow(D[r, 0], 2.0);
                x1y += D[r, 1] * D[r, 0];
                y1  += D[r, 1];
            }
            // When x1 is zero, D1 below cancels to exactly zero. For x = -2, -1, 0, 1, 2, the sums
            // are rebuilt without the first row (leaving x = -1..2) and R drops to 4.
            if (Math.Abs(x1) < 0.01 && Math.Abs(x3) < 0.01 && R > 3)
            {
                xx = 0; x3 = 0; xx2 = 0; x1 = 0;
                xy = 0; x1y = 0; y1 = 0;
                for (r = 1; r < R; r++)
                {
                    xx  += Math.Pow(D[r, 0], 4.0);
                    x3  += Math.Pow(D[r, 0], 3.0);
                    xx2 += Math.Pow(D[r, 0], 2.0);
                    x1  += D[r, 0];
                    xy  += D[r, 1] * Math.Pow(D[r, 0], 2.0);
                    x1y += D[r, 1] * D[r, 0];
                    y1  += D[r, 1];
                }
                R--;
            }
            
            // A, B and C eliminate c between the first two normal equations, and A1, B1 and C1
            // eliminate it between the second and third, which leaves two equations in a and b.
            double A = xx * x1 - x3 * xx2;
            double B = x3 * x1 - xx2 * xx2;
            double C = xy * x1 - x1y * xx2;
            double A1 = x3 * R - xx2 * x1;
            double B1 = xx2 * R - x1 * x1;
            double  C1 = x1y * R - y1 * x1;
            // a comes from Cramer's rule, b from A a + B b = C, and c from the x⁴ equation. A zero
            // divisor leaves that coefficient and those after it at zero.
            a = 0; b = 0; c = 0;
            double D1 = A * B1 - A1 * B;
            if (D1 != 0)
            {
                a = (C * B1 - C1 * B) / D1;
                if (B != 0)
                {
                    b = (C - A * a) / B;
                    if (xx2 != 0)
                        c = (xy - xx * a - x3 * b) / xx2;
                }
            }
        }
        /// <summary>
        /// ガウス関数
        /// </summary>
        public static double Gaussian(Point p1, Point p2, double r)
        {
            double x = p1.X - p2.X;
            double y = p1.Y - p2.Y;
            if (r == 0) r = System.Double.Epsilon;
            return Math.Exp(-(x * x + y * y) / r);
        }
        /// <summary>
        /// XOR を画素に入れる (24bpp only)
        /// </summary>
        public static unsafe void aset(byte* b, int Stride, int length, int x, int y)
        {
            // This is the byte offset of pixel (x, y) with length bytes per pixel. XOR 255 inverts
            // all three bytes, so a second call restores the pixel.
            int n = Stride * y + length * x;
            byte* pb = b + n++; *pb = (byte)(*pb ^ 255);
            byte* pg = b + n++; *pg = (byte)(*pg ^ 255);
            b[n]               = (byte)(b[n] ^ 255);
        }
        /// <summary>
        /// 疑似グレースケールを画素にいれる (24bpp only)
        /// </summary>
        public static unsafe void bset(byte* b, int Stride, int length, int x, int y)
        {
            int n = Stride * y + length * x;
            b[n++] = 64;
            b[n++] = 64;
            b[n]   = 64;
        }
        /// <summary>
        /// 赤を画素に入れる (24bpp only)
        /// </summary>
        public static unsafe void rset(byte* b, int Stride, int length, int x, int y)
        {
            int n = Stride * y + length * x;
            b[n++] = 0;
            b[n++] = 0;
            b[n]   = 128;
        }
        /// <summary>
        /// 水色を画素に入れる (24bpp only)
        /// </summary>
        public static unsafe void Cset(byte* b, int Stride, int length, int x, int y, byte[] cb)
        {
            // cb is read in red, green, blue order and written reversed, which matches the
            // blue-first byte order of 24-bit GDI+ bitmaps.
            int n = Stride * y + length * x;
            b[n++] = cb[2];
            b[n++] = cb[1];
            b[n] = cb[0];
        }
        /// <summary>
        /// レリーズ音
        /// </summary>
        public static void shutter_sound()
        {
            Sound("shutter.wav");
        }
        /// <summary>
        /// 汎用音
        /// </summary>
        public static void Sound(string file)
        {
            // Only one sound plays at a time. Any failure to load or play, such as a missing file,
            // is swallowed.
            if (player != null) StopSound();
            try
            {
                player = new System.Media.SoundPlayer(file);
                player.Play();
            }
            catch { }
        }
        private static void StopSound()
        {
            if (player != null)
            {
                player.Stop();
                player.Dispose();
                player = null;
            }
        }
        /// <summary>
        /// 仮想シャッター
        /// </summary>
        public static bool Virtual_shutter(string dll, int expose, bool sound, ref actualrelease REL)
        {
            bool success = false;
            if (dll != "")
            {
                string path = Dai1math.addin_path() + "\\" + dll;
                // REL is passed by reference, so the object created here stays with the caller for
                // later releases.
                if (REL == null) REL = new actualrelease(Name.foldername(), true);
                
                if (REL.path != path) REL.path = path;
                try
                {
                    if (!REL.connect)
                    {
                        // The code assigns true to connect and then polls it, sleeping 100 ms
                        // while it still reads false. The test n-- >= 0 allows at most six sleeps.
                        int n = 5;
                        REL.connect = true;
                        while (n-- >= 0 && !REL.connect)
                            System.Threading.Thread.Sleep(100);
                    }
                    if (!REL.connect)
                    {
                        MessageBox.Show(Language.get_string("対象ソフトに接続出来ません。"), Language.get_string("レリーズ"));
                        success = false;
                    }
                    else
                    {
                        if (sound) shutter_sound();
                        success = REL.release(expose);
                    }
                }
                catch
                {
                    // On any exception the object is disposed and the caller's reference is
                    // cleared, so the next call builds a fresh one.
                    MessageBox.Show(Language.get_string("対象ソフトで異常が発生しました。"), Language.get_string("レリーズ"));
                    REL.dispose();
                    REL = null;
                    success = false;
                }
            }
            return success;
        }
    }
}
