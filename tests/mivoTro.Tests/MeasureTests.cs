/*
 * Measures synthetic star images in the main window: opened files, images copied into the watched
 * capture folder, and FITS files built in memory. Stars writes PNG test images to temporary
 * folders. Ui.TypePositions answers each focuser-position prompt from a queue, so every image
 * becomes a Trial with a position. A measuring box must be placed before an image can be measured.
 * An image opened before the box is placed stays pending and is measured once set_box is called.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using mivoTro;
using Xunit;

namespace mivoTro.Tests
{
    public class MeasureTests
    {
        /// <summary>
        /// Positions shared by the first test; the series it builds puts best focus at 5.2, between
        /// two of them.
        /// </summary>
        static readonly double[] positions = { 4.0, 4.5, 5.0, 5.5, 6.0 };

        [Fact]
        public void Opened_images_with_typed_positions_give_the_best_focus()
        {
            string dir = Stars.TempDir();
            string[] files = Stars.Series(dir, positions, 5.2);
            using (Focuser f = Ui.NewFocuser())
            using (Ui.TypePositions(new Queue<double>(positions)))
            {
                // The box is placed before opening; without it the images would stay pending, as
                // the next test shows.
                f.set_box(new Point(100, 80));
                // Each file asks for a position, answered in queue order, so the trial positions
                // come out in file order.
                f.open(files);
                Assert.Equal(positions, f.trials.Select(t => t.Tposition));
                // After a multi-file open, the dialog's FileName is left at the last file.
                Assert.Equal(files[4], f.filedia.FileName);
                // One thumbnail is added under "thumbs" for each measured image.
                Assert.Equal(5, f.Controls.Find("thumbs", true)[0].Controls.Count);
                Assert.InRange(f.bestfocus, 5.1, 5.3);
            }
        }

        [Fact]
        public void The_box_is_placed_before_the_first_image_is_measured_and_follows_the_star()
        {
            string dir = Stars.TempDir();
            string file = Stars.Save(Stars.Image(200, 160, new[] { new Point(100, 80) }, 5, 5), dir, "a.png");
            using (Focuser f = Ui.NewFocuser())
            using (Ui.TypePositions(new Queue<double>(new[] { 5.0 })))
            {
                f.open(new[] { file });
                // With no box yet, the opened image is held back and no trial exists.
                Assert.Empty(f.trials);
                // The box is placed 10 px left of and 5 px above the star, yet the measured centre
                // lands within one pixel of (100, 80), so the box follows the star.
                f.set_box(new Point(90, 75));
                Assert.Single(f.trials);
                Trial t = f.trials[0];
                Point c = t.get_center(true, 1);
                Assert.InRange(c.X, 99, 101);
                Assert.InRange(c.Y, 79, 81);
            }
        }

        [Fact]
        public void Image_position_comes_from_the_controller_for_a_fresh_image_else_from_posent()
        {
            string dir = Stars.TempDir();
            string fresh = Stars.Save(Stars.Image(200, 160, new[] { new Point(100, 80) }, 5, 5), dir, "fresh.png");
            string old = Stars.Save(Stars.Image(200, 160, new[] { new Point(100, 80) }, 5, 5), dir, "old.png");
            // Only the old file is made an hour older. The fresh file keeps its current write time
            // and so counts as just taken.
            File.SetLastWriteTime(old, DateTime.Now.AddHours(-1));
            List<double> shown = new List<double>();
            using (Focuser f = Ui.NewFocuser())
            using (Ui.TypePositions(new Queue<double>(new[] { 7.5 }), shown))
            {
                // Moving the controller to 3.0 sets the position that a fresh image is expected to
                // take.
                f.ctrl = new Controller(f);
                f.ctrl.move(3.0);
                // move is asynchronous, so this pumps messages for up to 10 s until the move has
                // stopped within 0.001 of 3.0.
                Ui.Pump(() => !f.ctrl.setval.moving && Math.Abs(f.ctrl.setval.Dcurrent_position - 3.0) < 0.001, 10000);
                f.set_box(new Point(100, 80));
                f.open(new[] { fresh, old });
                Assert.InRange(f.trials[0].Tposition, 2.999, 3.001);
                // Only one value, 3.0, is recorded as shown, while the queued 7.5 goes to the
                // older image.
                Assert.InRange(shown.Single(), 2.999, 3.001);
                Assert.Equal(7.5, f.trials[1].Tposition);
                f.ctrl.Close();
            }
        }

        [Fact]
        public void Capture_measures_an_image_copied_into_the_folder()
        {
            string dir = Stars.TempDir();
            // The source image is written to a different temporary folder, so the copy below is
            // the only file that appears in the watched one.
            string src = Stars.Save(Stars.Image(200, 160, new[] { new Point(100, 80) }, 5, 5), Stars.TempDir(), "src.png");
            using (Focuser f = Ui.NewFocuser())
            using (Ui.TypePositions(new Queue<double>(new[] { 4.25 })))
            {
                f.PCset.current.target_folder = dir;
                f.set_box(new Point(100, 80));
                // start_capture reports success and then watches target_folder for new images.
                Assert.True(f.start_capture());
                File.Copy(src, Path.Combine(dir, "new.png"));
                // Measurement happens as the window's messages are processed, so the test pumps
                // them for up to 10 s until a trial appears.
                Ui.Pump(() => f.trials.Count > 0, 10000);
                Assert.Equal(Path.Combine(dir, "new.png"), f.trials.Single().Tpath);
                Assert.Equal(4.25, f.trials[0].Tposition);
                // Capture stays on after the image has been measured, so it is stopped explicitly.
                Assert.True(f.capture_start);
                f.stop_capture();
            }
        }

        [Fact]
        public void Vertical_window_shows_the_newest_profile_and_its_button_hides_it()
        {
            string dir = Stars.TempDir();
            string[] files = Stars.Series(dir, new[] { 4.0, 5.0 }, 5.0);
            using (Focuser f = Ui.NewFocuser())
            using (Ui.TypePositions(new Queue<double>(new[] { 4.0, 5.0 })))
            {
                f.set_box(new Point(100, 80));
                f.open(files);
                // The toolbar button toggles one owned Vertical window, which shows the profile of
                // the newest trial, trials[1].
                f.toolStrip1.Items["verticalbtn"].PerformClick();
                Vertical v = f.OwnedForms.OfType<Vertical>().Single();
                Assert.True(v.Visible);
                Assert.Same(f.trials[1].VP, v.VP);
                f.toolStrip1.Items["verticalbtn"].PerformClick();
                Assert.False(v.Visible);
            }
        }

        /// <summary>
        /// Builds a minimal 16-bit FITS file in dir under a GUID name and returns its path. Extra
        /// cards go between the fixed cards and END. Stored samples are signed, and BZERO 32768
        /// moves them back to 0 to 65535.
        /// </summary>
        static string Fits(string dir, Dictionary<string, string> extra, short[] data, int w, int h)
        {
            StringBuilder head = new StringBuilder();
            // Each card is 80 characters. For example, NAXIS1 with width 40 becomes "NAXIS1  = "
            // plus "40" right-aligned in 20 characters, 30 characters in all, then padded to 80.
            Action<string, string> card = (k, v) => head.Append((k.PadRight(8) + "= " + v.PadLeft(20)).PadRight(80));
            card("SIMPLE", "T");
            card("BITPIX", "16");
            card("NAXIS", "2");
            card("NAXIS1", w.ToString());
            card("NAXIS2", h.ToString());
            card("BZERO", "32768");
            card("BSCALE", "1");
            foreach (var e in extra) card(e.Key, e.Value);
            head.Append("END".PadRight(80));
            while (head.Length % 2880 != 0) head.Append(' ');
            List<byte> bytes = new List<byte>(Encoding.ASCII.GetBytes(head.ToString()));
            // Samples are written high byte first, which is the big-endian order FITS uses; the
            // data is then zero-padded to a whole block.
            foreach (short s in data) { bytes.Add((byte)(s >> 8)); bytes.Add((byte)s); }
            while (bytes.Count % 2880 != 0) bytes.Add(0);
            string path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".fits");
            File.WriteAllBytes(path, bytes.ToArray());
            return path;
        }

        [Fact]
        public void FITS_images_take_the_trims_or_the_header_levels()
        {
            string dir = Stars.TempDir();
            // values 0..999 stored as raw - 32768 with BZERO 32768
            short[] data = Enumerable.Range(0, 1000).Select(i => (short)(i - 32768)).ToArray();
            using (Focuser f = Ui.NewFocuser())
            {
                // Of the 1000 values 0 to 999, trimming the darkest 20% and the brightest 1%
                // should leave about 200 black and about 10 white pixels.
                f.PCset.current.FITS_dark_trim = 0.2;
                f.PCset.current.FITS_bright_trim = 0.01;
                // This header has no level cards, so the trims decide black and white.
                string plain = Fits(dir, new Dictionary<string, string>(), data, 40, 25);
                using (Bitmap bm = f.getImage(plain))
                {
                    List<int> g = new List<int>();
                    for (int y = 0; y < 25; y++) for (int x = 0; x < 40; x++) g.Add(bm.GetPixel(x, y).R);
                    Assert.InRange(g.Count(v => v == 0), 201, 204);
                    Assert.InRange(g.Count(v => v == 255), 10, 11);
                    // the first FITS row is the bottom of the picture
                    Assert.Equal(0, bm.GetPixel(0, 24).R);
                }
                // With use_existent set, the CBLACK and CWHITE header cards replace the trims as
                // the black and white levels.
                f.PCset.current.use_existent = true;
                string levels = Fits(dir, new Dictionary<string, string> { { "CBLACK", "500" }, { "CWHITE", "600" } }, data, 40, 25);
                using (Bitmap bm = f.getImage(levels))
                {
                    // value 550 is pixel (30, 13) counted from the bottom row
                    Assert.InRange((int)bm.GetPixel(30, 24 - 13).R, 126, 128);
                    // Value 0 lies below CBLACK 500 and stays black.
                    Assert.Equal(0, bm.GetPixel(0, 24).R);
                }
            }
        }
    }
}
