/*
 * Stand-in for a camera-release add-in and the camera software behind it. Its "camera" takes a
 * frame by copying the next image of a source folder, in name order, into an output folder under
 * a new time-stamped name, after waiting the exposure time. Both folders are set in setup() and
 * kept with protoRelease.SaveAsXML / LoadFromXML. It connects when both folders exist.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using mivoTro;

namespace ReleaseAddin
{
    public class FolderCamera : protoRelease
    {
        public class folders
        {
            public string source = "";
            public string output = "";
        }

        private static readonly string[] image_ext = { ".jpg", ".jpeg", ".png", ".bmp", ".fit", ".fits", ".fts" };
        private folders set;
        private int next = 0;

        public FolderCamera(string dll_folder, bool make_inst)
        {
            this.dll_folder = dll_folder;
            this.inifile = "FolderCamera.xml";
            set = (folders)LoadFromXML(typeof(folders));
        }

        public override bool connect
        {
            get { return connected; }
            set { connected = value && Directory.Exists(set.source) && Directory.Exists(set.output); }
        }

        public override bool release(int sec)
        {
            if (!connect) return false;
            List<string> images = new List<string>();
            foreach (string f in Directory.GetFiles(set.source))
            {
                if (Array.IndexOf(image_ext, Path.GetExtension(f).ToLower()) >= 0) images.Add(f);
            }
            if (images.Count == 0) return false;
            images.Sort(StringComparer.Ordinal);
            string src = images[next++ % images.Count];
            Thread.Sleep(sec * 1000);
            string name = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + Path.GetExtension(src);
            File.WriteAllBytes(Path.Combine(set.output, name), File.ReadAllBytes(src));
            return true;
        }

        public override bool setup()
        {
            using (Form f = new Form())
            {
                TextBox source = new TextBox();
                TextBox output = new TextBox();
                Button ok = new Button();
                Label l1 = new Label();
                Label l2 = new Label();
                l1.Text = "Source folder";
                l1.Location = new Point(8, 12);
                source.Text = set.source;
                source.Location = new Point(110, 8);
                source.Width = 300;
                l2.Text = "Output folder";
                l2.Location = new Point(8, 42);
                output.Text = set.output;
                output.Location = new Point(110, 38);
                output.Width = 300;
                ok.Text = "OK";
                ok.DialogResult = DialogResult.OK;
                ok.Location = new Point(335, 70);
                f.Text = "Folder camera";
                f.ClientSize = new Size(420, 100);
                f.Controls.AddRange(new Control[] { l1, source, l2, output, ok });
                f.AcceptButton = ok;
                if (f.ShowDialog() != DialogResult.OK) return false;
                set.source = source.Text;
                set.output = output.Text;
            }
            SaveAsXML(set, typeof(folders));
            return true;
        }

        public override void dispose()
        {
            connected = false;
            SaveAsXML(set, typeof(folders));
        }
    }
}
