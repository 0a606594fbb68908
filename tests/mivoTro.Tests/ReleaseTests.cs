/*
 * Exercises ReleaseAddin.dll, whose "Folder camera" setup takes a source and an output folder.
 * Each shutter copies the next source image into the output folder, where capture can measure it.
 * Setup answers that dialog through Ui.Answer and stores the folders in FolderCamera.xml. Keep
 * saves and restores that file around each test that writes it. The last test chains setup,
 * shutter, capture and Controller into a full autofocus run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using mivoTro;
using Xunit;

namespace mivoTro.Tests
{
    public class ReleaseTests
    {
        /// <summary>
        /// The add-in's stored folders, kept under the user's Documents folder; Keep puts this file
        /// back after each test that runs setup.
        /// </summary>
        static readonly string xml = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), mivoTro.Name.foldername(), "addinXMLs", "FolderCamera.xml");

        // Fills the add-in's setup dialog as a user would.
        static IDisposable Folders(string source, string output)
        {
            // Handles forms as they open and fills only the one titled "Folder camera": the first
            // text box gets the source, the second the output, and its single button confirms.
            // Disposing the result stops the answering.
            return Ui.Answer<Form>(fm =>
            {
                if (fm.Text != "Folder camera") return;
                TextBox[] boxes = fm.Controls.OfType<TextBox>().ToArray();
                boxes[0].Text = source;
                boxes[1].Text = output;
                fm.Controls.OfType<Button>().Single().PerformClick();
            });
        }

        static void Setup(string source, string output)
        {
            // path is set before connect, and setup runs while Folders is answering the dialog it
            // opens.
            actualrelease rel = new actualrelease(mivoTro.Name.foldername(), false);
            rel.path = Ui.Addins() + "\\ReleaseAddin.dll";
            rel.connect = true;
            using (Folders(source, output)) Assert.True(rel.setup());
            rel.dispose();
        }

        static void Keep(Action test)
        {
            // A null means no file existed before, so the one the test creates is deleted
            // afterwards instead of being restored.
            byte[] kept = File.Exists(xml) ? File.ReadAllBytes(xml) : null;
            try { test(); }
            finally { if (kept != null) File.WriteAllBytes(xml, kept); else File.Delete(xml); }
        }

        [Fact]
        public void Setup_button_of_the_settings_sets_the_addin_folders_that_a_new_instance_reads()
        {
            Keep(() =>
            {
                string source = Stars.TempDir(), output = Stars.TempDir();
                Ui.Addins();
                using (Focuser f = Ui.NewFocuser())
                using (Folders(source, output))
                {
                    f.setting_menu_form.PerformClick();
                    settingform s = f.OwnedForms.OfType<settingform>().Single();
                    Ui.Find<ComboBox>(s, "Addins").SelectedItem = "ReleaseAddin.dll";
                    // The setup button runs the add-in's dialog, which Folders answers; the
                    // toolbar is expected to be enabled afterwards.
                    Ui.Find<Button>(s, "setupbtn").PerformClick();
                    Assert.True(f.toolStrip1.Enabled);
                    s.Close();
                }
                // A separate instance, created with the flag set to true, is expected to connect
                // using the folders that setup saved above.
                actualrelease again = new actualrelease(mivoTro.Name.foldername(), true);
                again.path = Ui.Addins() + "\\ReleaseAddin.dll";
                again.connect = true;
                Assert.True(again.connect);
                again.dispose();
            });
        }

        [Fact]
        public void Virtual_shutter_copies_the_next_source_image_into_the_output_folder()
        {
            Keep(() =>
            {
                string source = Stars.TempDir(), output = Stars.TempDir();
                // b.png is written before a.png, yet the first shutter copies a.png, so the source
                // files are taken in name order, not write order.
                File.WriteAllText(Path.Combine(source, "b.png"), "second");
                File.WriteAllText(Path.Combine(source, "a.png"), "first");
                Setup(source, output);
                // rel starts null and is passed by ref; the first call fills it and the second
                // reuses it, which is why it is disposed at the end.
                actualrelease rel = null;
                Assert.True(Dai1math.Virtual_shutter("ReleaseAddin.dll", 0, false, ref rel));
                Assert.Equal("first", File.ReadAllText(Directory.GetFiles(output).Single()));
                Assert.True(Dai1math.Virtual_shutter("ReleaseAddin.dll", 0, false, ref rel));
                Assert.Equal(new[] { "first", "second" }, Directory.GetFiles(output).OrderBy(x => x).Select(File.ReadAllText));
                rel.dispose();
            });
        }

        [Fact]
        public void Addin_list_names_the_addin_and_skips_the_library_and_a_broken_dll()
        {
            string dir = Stars.TempDir();
            // The interface library and a text file named as a DLL sit beside the real add-in, and
            // the list must name only the add-in.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IRelease.dll"), Path.Combine(dir, "IRelease.dll"));
            File.Copy(Path.Combine(Ui.Addins(), "ReleaseAddin.dll"), Path.Combine(dir, "ReleaseAddin.dll"));
            File.WriteAllText(Path.Combine(dir, "Broken.dll"), "not an assembly");
            Assert.Equal(new[] { "ReleaseAddin.dll" }, sreach_DLLs.get_list(dir, ""));
        }

        [Fact]
        public void Autofocus_steps_in_the_approach_direction_and_ends_at_the_best_focus()
        {
            Keep(() =>
            {
                // Starting at 6.0 and stepping down by 0.25 five times, with the series focused at
                // 5.4, so best focus falls inside the range.
                double[] steps = { 6.0, 5.75, 5.5, 5.25, 5.0 };
                string source = Stars.TempDir(), output = Stars.TempDir();
                Stars.Series(source, steps, 5.4);
                Setup(source, output);
                using (Focuser f = Ui.NewFocuser())
                {
                    f.PCset.current.target_folder = output;
                    f.PCset.current.releaseAddin = "ReleaseAddin.dll";
                    f.PCset.current.approach = true;
                    // A zero wait here, and zero exposure below, keep the automatic run from
                    // waiting between shots.
                    f.PCset.current.waitting_time = 0;
                    f.set_box(new Point(100, 80));
                    // The toolbar button opens the Controller and stores it in f.ctrl.
                    f.toolStrip1.Items["controllerbtn"].PerformClick();
                    Controller c = f.ctrl;
                    c.move(6.0);
                    Ui.Pump(() => !c.setval.moving && Math.Abs(c.setval.Dcurrent_position - 6.0) < 0.001, 10000);
                    Ui.Find<NumericUpDown>(c, "step").Value = 0.25M;
                    Ui.Find<NumericUpDown>(c, "count").Value = 5;
                    Ui.Find<NumericUpDown>(c, "exposure").Value = 0;
                    Ui.Find<Button>(c, "autobtn").PerformClick();
                    // The automatic run works on release_thread, so the test pumps for up to 60 s
                    // until that thread ends.
                    Ui.Pump(() => !c.release_thread.IsAlive, 60000);
                    Assert.False(c.release_thread.IsAlive);
                    // Positions are rounded to 3 decimals before they are compared, so steps
                    // accumulated as doubles still match exactly.
                    Assert.Equal(steps, f.trials.Select(t => Math.Round(t.Tposition, 3)));
                    Assert.InRange(f.bestfocus, 5.3, 5.5);
                    // At the end of the run the focuser has been moved to the computed best focus.
                    Assert.InRange(c.setval.Dcurrent_position, f.bestfocus - 0.001, f.bestfocus + 0.001);
                    c.Close();
                    f.stop_capture();
                }
            });
        }
    }
}
