using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using mivoTro;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace mivoTro.Tests
{
    static class Ui
    {
        // The main window as the program starts it, with the default parameters.
        public static Focuser NewFocuser()
        {
            Focuser f = new Focuser();
            f.PCset.current = new PCsettings(0);
            f.Show();
            Pump(() => false, 100);
            return f;
        }

        // The program looks for its add-ins beside the running exe, here the test host.
        public static string Addins()
        {
            string dir = Path.Combine(Application.StartupPath, "addins");
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "addins", "ReleaseAddin.dll"), Path.Combine(dir, "ReleaseAddin.dll"), true);
            return dir;
        }

        public static void Pump(Func<bool> done, int ms)
        {
            int limit = Environment.TickCount + ms;
            while (!done() && Environment.TickCount < limit)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // Answers each modal form of type T once, as a user would, while the program waits on it.
        public static IDisposable Answer<T>(Action<T> act) where T : Form
        {
            HashSet<Form> done = new HashSet<Form>();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                foreach (T form in Application.OpenForms.OfType<T>().ToList())
                {
                    if (form.Visible && done.Add(form)) act(form);
                }
            };
            timer.Start();
            return new Undo(() => timer.Dispose());
        }

        // Types the next position of the queue into each posent dialog.
        public static IDisposable TypePositions(Queue<double> positions, List<double> shown = null)
        {
            return Answer<posent>(p =>
            {
                NumericUpDown pos = p.Controls.OfType<NumericUpDown>().First();
                if (shown != null) shown.Add((double)pos.Value);
                pos.Value = (decimal)positions.Dequeue();
                p.Controls.OfType<Button>().First().PerformClick();
            });
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true)[0];
        }

        class Undo : IDisposable
        {
            Action a;
            public Undo(Action a) { this.a = a; }
            public void Dispose() { a(); }
        }
    }

    static class Stars
    {
        public static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "mivoTroTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // Round stars whose width grows with the distance from focus: sigma² = 4 + 16 (pos - focus)².
        // The star numbered still keeps the width it has 1 mm from focus.
        public static unsafe Bitmap Image(int w, int h, IEnumerable<Point> centers, double pos, double focus, int still = -1)
        {
            double[] v = Enumerable.Repeat(10.0, w * h).ToArray();
            int n = 0;
            foreach (Point c in centers)
            {
                double s2 = n++ == still ? 20 : 4 + 16 * (pos - focus) * (pos - focus);
                for (int y = Math.Max(0, c.Y - 30); y < Math.Min(h, c.Y + 30); y++)
                    for (int x = Math.Max(0, c.X - 30); x < Math.Min(w, c.X + 30); x++)
                        v[y * w + x] += 210 * Math.Exp(-((x - c.X) * (x - c.X) + (y - c.Y) * (y - c.Y)) / (2 * s2));
            }
            Bitmap bm = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            BitmapData d = bm.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            byte* p = (byte*)d.Scan0;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    p[d.Stride * y + 3 * x] = p[d.Stride * y + 3 * x + 1] = p[d.Stride * y + 3 * x + 2] = (byte)Math.Min(255, v[y * w + x]);
            bm.UnlockBits(d);
            return bm;
        }

        public static string Save(Bitmap bm, string dir, string name)
        {
            string path = Path.Combine(dir, name);
            bm.Save(path, ImageFormat.Png);
            bm.Dispose();
            return path;
        }

        // One star in the middle of a 200 by 160 image, one file per position.
        public static string[] Series(string dir, double[] positions, double focus)
        {
            return positions.Select((p, i) => Save(Image(200, 160, new[] { new Point(100, 80) }, p, focus), dir, "star" + i + ".png")).ToArray();
        }

        // A star in the middle of every cell of an 8 by 6 grid over 640 by 480.
        public static Point[] Grid()
        {
            List<Point> ps = new List<Point>();
            for (int r = 0; r < 6; r++)
                for (int c = 0; c < 8; c++)
                    ps.Add(new Point(40 + 80 * c, 40 + 80 * r));
            return ps.ToArray();
        }
    }
}
