/*
 * Drives the main window and its dialogs the way a user would, then checks the state they leave
 * behind. Each test gets a fresh Focuser from Ui.NewFocuser and disposes it at the end. Two kinds
 * of shared state are saved first and put back in finally blocks. One is the PCsettings.xml file,
 * which the settings test writes and then reads through a new PCsettingsFile as if after a
 * restart. The other is the thread's UI culture, which the language test switches between English
 * and Japanese.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using mivoTro;
using Xunit;

namespace mivoTro.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void Start_shows_the_title_the_placeholder_and_the_version()
        {
            using (Focuser f = Ui.NewFocuser())
            {
                Assert.Equal(mivoTro.Name.myname(), f.Text);
                // Before any image is opened, the picture holds a 640 by 480 placeholder.
                Assert.Equal(new Size(640, 480), f.picture.Image.Size);
                Assert.Equal("0.0", f.ASCOMversion);
                // No Controller exists until the user opens one, so ctrl starts null.
                Assert.Null(f.ctrl);
                Assert.False(f.setting_menu_control5.Enabled);
            }
        }

        [Fact]
        public void Settings_dialog_loads_saves_into_current_and_survives_a_restart()
        {
            // The add-in folder is prepared first, because the Addins combo is expected to list
            // ReleaseAddin.dll after "none".
            Ui.Addins();
            string folder = Stars.TempDir();
            string xml = Path.Combine(Dai1math.xml_path(), "PCsettings.xml");
            // A null here means no settings file existed, so the finally block deletes the one the
            // test writes instead of restoring bytes.
            byte[] kept = File.Exists(xml) ? File.ReadAllBytes(xml) : null;
            try
            {
                using (Focuser f = Ui.NewFocuser())
                {
                    f.setting_menu_form.PerformClick();
                    // The click opens the dialog as a form owned by f; Single also asserts that
                    // exactly one is open.
                    settingform s = f.OwnedForms.OfType<settingform>().Single();
                    // The menu text depends on a flag: the false variant shows before the dialog
                    // is confirmed, the true variant after.
                    Assert.Equal(f.setting_menu_form_text(false), f.setting_menu_form.Text);
                    Assert.Equal(2, Ui.Find<NumericUpDown>(s, "waitting_time").Value);
                    Assert.Equal(new[] { "none", "ReleaseAddin.dll" }, Ui.Find<ComboBox>(s, "Addins").Items.Cast<string>());
                    Ui.Find<NumericUpDown>(s, "waitting_time").Value = 5;
                    Ui.Find<NumericUpDown>(s, "expiration").Value = 12;
                    Ui.Find<ComboBox>(s, "slicelevel").SelectedIndex = 6;
                    Ui.Find<ComboBox>(s, "Addins").SelectedIndex = 1;
                    Ui.Find<CheckBox>(s, "approach").Checked = true;
                    Ui.Find<TextBox>(s, "target_folder").Text = folder;
                    // The sample label's back colour is the value the dialog hands back; it
                    // returns through get_defcolor2 and is stored as the three bytes 10, 20, 30 in
                    // autocolor.
                    Ui.Find<Label>(s, "Colorsample2").BackColor = Color.FromArgb(10, 20, 30);
                    // Confirming closes and disposes the dialog and copies its values into
                    // PCset.current, but nothing reaches disk until save is called.
                    Ui.Find<Button>(s, "button1").PerformClick();
                    Assert.True(s.IsDisposed);
                    Assert.Equal(f.setting_menu_form_text(true), f.setting_menu_form.Text);
                    Assert.Equal(Color.FromArgb(10, 20, 30), f.get_defcolor2());
                    f.PCset.save();
                }
                // A separate PCsettingsFile reads the file written above, so every value checked
                // below has made the round trip through XML.
                PCsettingsFile again = new PCsettingsFile();
                again.load();
                Assert.Equal(5, again.current.waitting_time);
                Assert.Equal(12, again.current.expiration);
                Assert.Equal(6, again.current.slicelevel);
                Assert.Equal("ReleaseAddin.dll", again.current.releaseAddin);
                Assert.True(again.current.approach);
                Assert.Equal(folder, again.current.target_folder);
                Assert.Equal(new byte[] { 10, 20, 30 }, again.current.autocolor);
            }
            finally
            {
                if (kept != null) File.WriteAllBytes(xml, kept); else File.Delete(xml);
            }
        }

        [Fact]
        public void Finder_circles_keep_inner_below_outer_and_are_drawn_at_ratio_times_diagonal()
        {
            using (Focuser f = Ui.NewFocuser())
            {
                circles c = new circles(f);
                c.Show();
                // Outer is set first, so inner's limit is already 0.5; asking for 0.6 clamps it to
                // 0.01 below outer.
                Ui.Find<NumericUpDown>(c, "outer").Value = 0.5M;
                Ui.Find<NumericUpDown>(c, "inner").Value = 0.6M;
                Assert.Equal(0.49M, Ui.Find<NumericUpDown>(c, "inner").Value);
                // The OK button writes both ratios into the settings as floats.
                Ui.Find<Button>(c, "button1").PerformClick();
                Assert.Equal(0.5F, f.PCset.current.finder_dia_out);
                Assert.Equal(0.49F, f.PCset.current.finder_dia_in);

                // The 640 by 480 placeholder fills a 640 by 480 picture: diagonal 800.
                f.picture.Dock = DockStyle.None;
                // Worked example: the diagonal is 800, so outer 0.5 gives a diameter of 400 and a
                // radius of 200, which is x 520. Inner 0.49 gives a diameter of 392 and a radius
                // of 196, which is x 516. At x 470 no ring is drawn.
                f.picture.Size = new Size(640, 480);
                using (Bitmap shot = new Bitmap(640, 480))
                {
                    f.picture.DrawToBitmap(shot, new Rectangle(0, 0, 640, 480));
                    Color scope = f.get_defcolor();
                    // Checks three pixels, x-1 to x+1, on the centre row 240 for the scope colour,
                    // which allows for one pixel of rounding in the drawn circle.
                    Func<int, bool> ring = x => Enumerable.Range(x - 1, 3).Any(i => shot.GetPixel(i, 240).ToArgb() == scope.ToArgb());
                    Assert.True(ring(320 + 200));
                    Assert.True(ring(320 + 196));
                    Assert.False(ring(320 + 150));
                }

                // A saved outer ratio below the inner's designer value comes back unchanged.
                f.PCset.current.finder_dia_out = 0.15F;
                f.PCset.current.finder_dia_in = 0.1F;
                // The new dialog sets outer from the saved 0.15 without clamping it against
                // inner's designer value.
                circles small = new circles(f);
                small.Show();
                Assert.Equal(0.15M, Ui.Find<NumericUpDown>(small, "outer").Value);
                // Confirming writes the 0.15 back unchanged, so reopening the dialog does not
                // alter a small saved ratio.
                Ui.Find<Button>(small, "button1").PerformClick();
                Assert.Equal(0.15F, f.PCset.current.finder_dia_out);
            }
        }

        [Fact]
        public void Language_translates_for_english_and_keeps_japanese()
        {
            CultureInfo was = Thread.CurrentThread.CurrentUICulture;
            try
            {
                // An en-US culture makes the next Language choose "en"; get_massage then
                // translates the text and also turns each %r%n into CR LF.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                Language en = new Language();
                Assert.Equal("en", en.current_language);
                Assert.Equal("*CONTROLLER*\r\nNO ANSWER", en.get_massage("*コントローラ*%r%n無応答"));
                Assert.Equal("Cannot connect to the camera software.", Language.get_string("対象ソフトに接続出来ません。"));
                Panel panel = new Panel();
                panel.Controls.Add(new Label { Text = "移動" });
                ToolStrip strip = new ToolStrip();
                ToolStripDropDownButton menu = new ToolStripDropDownButton("各種設定");
                menu.DropDownItems.Add("パラメータ設定");
                strip.Items.Add(menu);
                Form form = new Form();
                form.Controls.Add(panel);
                // convert walks both the control tree and the tool strip items, including items
                // nested in drop-down menus.
                en.convert(form.Controls, strip.Items);
                Assert.Equal("Move", panel.Controls[0].Text);
                Assert.Equal("Settings", menu.Text);
                Assert.Equal("Parameter settings", menu.DropDownItems[0].Text);

                Thread.CurrentThread.CurrentUICulture = new CultureInfo("ja-JP");
                Language ja = new Language();
                Assert.Equal("ja", ja.current_language);
                // Under Japanese the text stays as it is, but %r%n is still replaced with CR LF.
                Assert.Equal("*コントローラ*\r\n無応答", ja.get_massage("*コントローラ*%r%n無応答"));
                Assert.Equal("移動", Language.get_string("移動"));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = was;
                // After the culture is restored, a Language is constructed again so that the
                // culture-dependent state set by the instances above follows the restored culture
                // for later tests.
                new Language();
            }
        }
    }
}
