/*
 * Drives the main window's analysis mode on drawn star fields. Run saves one image of 48 stars
 * focused at 5.2 mm, opens the analysis on it from the settings menu, then opens five images taken
 * at 4.0 to 6.0 mm. Meanwhile TypePositions answers each position dialog with 5.2 and then with
 * those positions, in turn. Ave reads the average focus back from the analysis window's title. The
 * tests check the counts, the average, the CSV, both ways of closing, a region whose star never
 * changes, and the graph that a double click opens.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using mivoTro;
using Xunit;

namespace mivoTro.Tests
{
    public class AnalysisTests
    {
        /// <summary>
        /// These are 0.5 mm apart around the focus 5.2 at which the stars are drawn, so the best
        /// images sit between 5.0 and 5.5.
        /// </summary>
        static readonly double[] positions = { 4.0, 4.5, 5.0, 5.5, 6.0 };

        // Measures one image, opens the analysis on it, then measures the series.
        static analysis Run(Focuser f, string dir, int still)
        {
            // Drawn at its own focus, 5.2, so every blurring star has its narrowest width, sigma²
            // = 4.
            string first = Stars.Save(Stars.Image(640, 480, Stars.Grid(), 5.2, 5.2, still), dir, "first.png");
            // Image i is saved as "grid" + i + ".png", so the file order matches the positions.
            string[] files = positions.Select((p, i) => Stars.Save(Stars.Image(640, 480, Stars.Grid(), p, 5.2, still), dir, "grid" + i + ".png")).ToArray();
            f.set_box(new Point(40, 40));
            f.open(new[] { first });
            f.setting_menu_control5.PerformClick();
            // Single also fails the test if the menu click opened no analysis window, or more than
            // one.
            analysis a = f.OwnedForms.OfType<analysis>().Single();
            f.open(files);
            return a;
        }

        static double Ave(analysis a)
        {
            string t = a.Text;
            // The 6 skips "AVE = "; the number runs up to " SD" and is parsed with the invariant
            // culture, so the dot is the decimal point on any machine.
            int i = t.IndexOf("AVE = ") + 6;
            return double.Parse(t.Substring(i, t.IndexOf(" SD") - i).Trim(), System.Globalization.CultureInfo.InvariantCulture);
        }

        [Fact]
        public void Analysis_gives_every_region_its_focus_and_writes_the_csv_on_close()
        {
            string dir = Stars.TempDir();
            using (Focuser f = Ui.NewFocuser())
            using (Ui.TypePositions(new Queue<double>(new[] { 5.2 }.Concat(positions))))
            {
                // A still of -1 matches no star index, so every star blurs with its distance from
                // focus.
                analysis a = Run(f, dir, -1);
                Assert.Equal(5, a.images.Count);
                // 48 grid stars in each of 5 images give 240 samples.
                Assert.Equal(5 * 48, a.samples.Count);
                Assert.InRange(Ave(a), 5.1, 5.3);
                // A second click on the same menu item closes the analysis and unchecks the item.
                f.setting_menu_control5.PerformClick();
                Assert.True(a.IsDisposed);
                Assert.False(f.setting_menu_control5.Checked);
            }
            string[] lines = File.ReadAllLines(Directory.GetFiles(dir, "*.csv").Single());
            Assert.StartsWith("\"sample\",\"Xaxis\"", lines[0]);
            // A header line, 240 sample rows and the closing DATE line make 242 lines.
            Assert.Equal(1 + 48 * 5 + 1, lines.Length);
            Assert.StartsWith("\"DATE\"", lines.Last());
            foreach (string row in lines.Skip(1).Take(48 * 5))
            {
                // the 50% focus column
                Assert.InRange(double.Parse(row.Split(',')[18], System.Globalization.CultureInfo.InvariantCulture), 5.1, 5.3);
            }
        }

        [Fact]
        public void Closing_the_analysis_window_itself_writes_one_csv_and_does_not_reopen()
        {
            string dir = Stars.TempDir();
            using (Focuser f = Ui.NewFocuser())
            using (Ui.TypePositions(new Queue<double>(new[] { 5.2 }.Concat(positions))))
            {
                analysis a = Run(f, dir, -1);
                a.Close();
                // The condition is always false, so this waits the full 200 ms and lets the close
                // finish before the checks.
                Ui.Pump(() => false, 200);
                Assert.DoesNotContain(f.OwnedForms.OfType<analysis>(), x => !x.IsDisposed);
                Assert.False(f.setting_menu_control5.Checked);
                Assert.Single(Directory.GetFiles(dir, "*.csv"));
            }
        }

        [Fact]
        public void A_region_without_a_fit_does_not_hide_the_others_from_the_average()
        {
            string dir = Stars.TempDir();
            using (Focuser f = Ui.NewFocuser())
            using (Ui.TypePositions(new Queue<double>(new[] { 5.2 }.Concat(positions))))
            {
                // region 4 is the slicelevel's index: its star never changes
                analysis a = Run(f, dir, 4);
                // The flat region is left out of the average, which still lands at 5.2 ± 0.1.
                Assert.InRange(Ave(a), 5.1, 5.3);
                f.setting_menu_control5.PerformClick();
            }
        }

        [Fact]
        public void Double_click_on_a_region_graphs_its_area_against_position_with_the_vertex()
        {
            string dir = Stars.TempDir();
            using (Focuser f = Ui.NewFocuser())
            using (Ui.TypePositions(new Queue<double>(new[] { 5.2 }.Concat(positions))))
            {
                analysis a = Run(f, dir, -1);
                // Grid numbers its stars row by row, 8 to a row, so (200, 120) is column 2, row 1,
                // index 1 * 8 + 2 = 10; the point is scaled from the 640 by 480 image to the
                // picture box.
                PictureBox pic = (PictureBox)a.Controls.Find("originalpicture", true)[0];
                // region 10 is the star at (200, 120)
                Point at = new Point(200 * pic.Width / 640, 120 * pic.Height / 480);
                // The handlers are private, so reflection reaches them; the move comes first, so
                // the pointer is over star 10 when the double click arrives.
                MethodInfo move = typeof(analysis).GetMethod("originalpicture_MouseMove", BindingFlags.NonPublic | BindingFlags.Instance);
                MethodInfo dbl = typeof(analysis).GetMethod("originalpicture_DoubleClick", BindingFlags.NonPublic | BindingFlags.Instance);
                move.Invoke(a, new object[] { pic, new MouseEventArgs(MouseButtons.None, 0, at.X, at.Y, 0) });
                dbl.Invoke(a, new object[] { pic, EventArgs.Empty });
                graph g = a.OwnedForms.OfType<graph>().Single();
                // The graph's title ends with the number of the region it plots.
                Assert.EndsWith(" 10", g.Text);
                Bitmap plot = (Bitmap)((PictureBox)g.Controls[0]).Image;
                // x from 4.0 to 6.0 over 24..336: the vertex 5.2 is at 211
                int[] red = Enumerable.Range(24, 312).Where(x => plot.GetPixel(x, 120).ToArgb() == Color.Red.ToArgb()).ToArray();
                Assert.NotEmpty(red);
                // (5.2 - 4.0) / 2.0 * 312 + 24 = 211.2, so each red pixel on row 120 must lie
                // within 5 px of the vertex.
                Assert.All(red, x => Assert.InRange(x, 206, 216));
                f.setting_menu_control5.PerformClick();
            }
        }
    }
}
