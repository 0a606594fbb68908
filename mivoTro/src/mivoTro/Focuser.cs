/*
 * Lets the user measure how the focus changes across a series of star images and estimates the
 * best focus position. Images come from a file dialog or from a folder that a timer watches, and
 * they wait in `pending`. `process` shows the first waiting image until the user clicks a star to
 * set `boxcenter`. After that, `measure` turns each image into a `Trial` and records a focuser
 * position for it, taken from the controller or from the `posent` dialog. It then refits a
 * parabola to every trial's `Tfsize` value against position. The `processing` flag keeps these
 * paths from overlapping while a modal dialog is open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace mivoTro
{
	/// <summary>
	/// メイン画面。画像を開き、測定枠の星を測り、焦点位置を求める
	/// </summary>
	public class Focuser : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components = null;
		internal ToolStrip toolStrip1;
		private ToolStripButton openbtn;
		private ToolStripButton capturebtn;
		private ToolStripDropDownButton setting_menu;
		internal ToolStripMenuItem setting_menu_form;
		internal ToolStripMenuItem setting_menu_control5;
		private ToolStripButton finderbtn;
		private ToolStripButton verticalbtn;
		private ToolStripButton controllerbtn;
		private ToolStripLabel bestlabel;
		internal PictureBox picture;
		private FlowLayoutPanel thumbs;
		private Label guide;
		internal OpenFileDialog filedia;
		private Timer capture_timer;

		// 開いているコントローラ画面。無ければ null
		internal Controller ctrl = null;
		/// <summary>
		/// Loaded in the constructor and written back in `Focuser_FormClosing`; every measurement
		/// and display setting is read through `PCset.current`.
		/// </summary>
		internal PCsettingsFile PCset = new PCsettingsFile();
		internal Language LC;
		// 位置情報入力の結果。Double.MaxValue でキャプチャ終了
		internal double PS_pos = 0;
		// 測定枠の大きさ [pixel]
		internal int ss = 100;
		/// <summary>
		/// True while the folder timer runs; it selects the capture button's text and lets the
		/// timer restart after each tick.
		/// </summary>
		internal bool capture_start = false;
		internal string ASCOMversion = "0.0";
		// 測定済みの画像
		internal List<Trial> trials = new List<Trial>();
		// 最良焦点位置。求まるまで NaN
		internal double bestfocus = double.NaN;

		/// <summary>
		/// The bitmap currently shown. This form owns it and disposes the previous one in `show`
		/// whenever a new image replaces it.
		/// </summary>
		private Bitmap image = null;
		/// <summary>
		/// The box centre is kept in image pixel coordinates, not screen coordinates. Until
		/// `boxset` is true, `process` only previews the first waiting image.
		/// </summary>
		private Point boxcenter;
		private bool boxset = false;
		/// <summary>
		/// Paths waiting to be measured, in the order they were queued. `measure` clears the queue
		/// when the position input is cancelled.
		/// </summary>
		private Queue<string> pending = new Queue<string>();
		/// <summary>
		/// Guards `process` against re-entry. The `posent` dialog runs a message loop, so a click
		/// or a timer tick can call `process` again while a measurement is still in progress.
		/// </summary>
		private bool processing = false;
		private Vertical vertical = null;
		private analysis ana = null;
		private settingform setform = null;
		/// <summary>
		/// Paths already present or already queued during capture, so each new file is queued once.
		/// </summary>
		private HashSet<string> seen = new HashSet<string>();
		private DateTime capture_began;
		private bool got_first = false;
		/// <summary>
		/// The extensions capture accepts, compared in lower case against `Path.GetExtension`.
		/// </summary>
		private static readonly string[] image_ext = { ".jpg", ".jpeg", ".png", ".bmp", ".fit", ".fits", ".fts" };

		public Focuser()
		{
			InitializeComponent();
			PCset.load();
			// `LC` must exist before `change_the_world`, which passes every control and tool strip
			// text through it.
			LC = new Language();
			ASCOMversion = new check().Version();
			this.Text = mivoTro.Name.myname();
			change_the_world();
			picture.Image = Properties.Resources.Zenrelor;
		}
		private void change_the_world()
		{
			// Translates the designer texts first, then sets the three texts that depend on state,
			// which also go through `LC`.
			LC.convert(this.Controls, toolStrip1.Items);
			setting_menu_form.Text = setting_menu_form_text(true);
			setting_menu_control5_text(false);
			capturebtn.Text = capture_text();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows フォーム デザイナで生成されたコード
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.toolStrip1 = new ToolStrip();
			this.openbtn = new ToolStripButton();
			this.capturebtn = new ToolStripButton();
			this.setting_menu = new ToolStripDropDownButton();
			this.setting_menu_form = new ToolStripMenuItem();
			this.setting_menu_control5 = new ToolStripMenuItem();
			this.finderbtn = new ToolStripButton();
			this.verticalbtn = new ToolStripButton();
			this.controllerbtn = new ToolStripButton();
			this.bestlabel = new ToolStripLabel();
			this.picture = new PictureBox();
			this.thumbs = new FlowLayoutPanel();
			this.guide = new Label();
			this.filedia = new OpenFileDialog();
			this.capture_timer = new Timer(this.components);
			((System.ComponentModel.ISupportInitialize)(this.picture)).BeginInit();
			this.toolStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// toolStrip1
			// 
			this.toolStrip1.Items.AddRange(new ToolStripItem[] {
			this.openbtn, this.capturebtn, this.setting_menu, this.finderbtn,
			this.verticalbtn, this.controllerbtn, this.bestlabel});
			this.toolStrip1.Name = "toolStrip1";
			this.openbtn.Name = "openbtn";
			this.openbtn.Text = "画像を開く";
			this.openbtn.Click += new System.EventHandler(this.openbtn_Click);
			this.capturebtn.Name = "capturebtn";
			this.capturebtn.Click += new System.EventHandler(this.capturebtn_Click);
			this.setting_menu.DropDownItems.AddRange(new ToolStripItem[] {
			this.setting_menu_form, this.setting_menu_control5});
			this.setting_menu.Name = "setting_menu";
			this.setting_menu.Text = "各種設定";
			this.setting_menu_form.Name = "setting_menu_form";
			this.setting_menu_form.Click += new System.EventHandler(this.setting_menu_form_Click);
			this.setting_menu_control5.Enabled = false;
			this.setting_menu_control5.Name = "setting_menu_control5";
			this.setting_menu_control5.Click += new System.EventHandler(this.setting_menu_control5_Click);
			this.finderbtn.Name = "finderbtn";
			this.finderbtn.Text = "ファインダー";
			this.finderbtn.Click += new System.EventHandler(this.finderbtn_Click);
			this.verticalbtn.Name = "verticalbtn";
			this.verticalbtn.Text = "垂直プロファイル";
			this.verticalbtn.Click += new System.EventHandler(this.verticalbtn_Click);
			this.controllerbtn.Name = "controllerbtn";
			this.controllerbtn.Text = "コントローラ";
			this.controllerbtn.Click += new System.EventHandler(this.controllerbtn_Click);
			this.bestlabel.Name = "bestlabel";
			this.bestlabel.Alignment = ToolStripItemAlignment.Right;
			// 
			// picture
			// 
			this.picture.BackColor = Color.Black;
			this.picture.Dock = DockStyle.Fill;
			this.picture.Name = "picture";
			this.picture.SizeMode = PictureBoxSizeMode.Zoom;
			this.picture.TabStop = false;
			this.picture.Paint += new PaintEventHandler(this.picture_Paint);
			this.picture.MouseDown += new MouseEventHandler(this.picture_MouseDown);
			// 
			// thumbs
			// 
			this.thumbs.AutoScroll = true;
			this.thumbs.Dock = DockStyle.Bottom;
			this.thumbs.Height = 84;
			this.thumbs.Name = "thumbs";
			this.thumbs.WrapContents = false;
			// 
			// guide
			// 
			this.guide.Dock = DockStyle.Bottom;
			this.guide.Height = 18;
			this.guide.Name = "guide";
			this.guide.Text = "星をクリックして測定枠を置きます";
			// 
			// filedia
			// 
			this.filedia.Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp;*.fit;*.fits;*.fts";
			this.filedia.Multiselect = true;
			// 
			// capture_timer
			// 
			this.capture_timer.Interval = 500;
			this.capture_timer.Tick += new System.EventHandler(this.capture_timer_Tick);
			// 
			// Focuser
			// 
			this.AutoScaleMode = AutoScaleMode.None;
			this.BackColor = Color.FromArgb(20, 0, 0);
			this.ClientSize = new Size(800, 640);
			this.Controls.Add(this.picture);
			this.Controls.Add(this.guide);
			this.Controls.Add(this.thumbs);
			this.Controls.Add(this.toolStrip1);
			this.ForeColor = Color.Silver;
			this.Name = "Focuser";
			this.FormClosing += new FormClosingEventHandler(this.Focuser_FormClosing);
			((System.ComponentModel.ISupportInitialize)(this.picture)).EndInit();
			this.toolStrip1.ResumeLayout(false);
			this.toolStrip1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		internal Color get_defcolor()
		{
			// Each colour array must hold at least three bytes, read as R, G and B.
			return Color.FromArgb(PCset.current.scopecolor[0], PCset.current.scopecolor[1], PCset.current.scopecolor[2]);
		}
		internal Color get_defcolor2()
		{
			return Color.FromArgb(PCset.current.autocolor[0], PCset.current.autocolor[1], PCset.current.autocolor[2]);
		}
		// オートフォーカス実行中
		internal bool autofocusing
		{
			// True only while the controller exists and its release thread is alive;
			// `picture_Paint` uses it to switch the box colour.
			get { return ctrl != null && ctrl.release_thread != null && ctrl.release_thread.IsAlive; }
		}

		#region 画像の読み込み
		/// <summary>
		/// 画像を 24bit ビットマップとして読む。ファイルはロックしない
		/// </summary>
		internal Bitmap getImage(string path)
		{
			string ext = Path.GetExtension(path).ToLower();
			if (ext == ".fit" || ext == ".fits" || ext == ".fts")
			{
				return getFITS(path);
			}
			// The file is read fully into memory and drawn into a new 24bpp bitmap. Every source
			// format ends up in one layout, and the result no longer depends on the stream, which
			// is disposed here.
			using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(path)))
			using (Bitmap src = new Bitmap(ms))
			{
				Bitmap bm = new Bitmap(src.Width, src.Height, PixelFormat.Format24bppRgb);
				using (Graphics g = Graphics.FromImage(bm))
				{
					g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height));
				}
				return bm;
			}
		}
		/// <summary>
		/// FITS の主画像 (最初の面) をグレーの 24bit ビットマップにする
		/// </summary>
		private unsafe Bitmap getFITS(string path)
		{
			byte[] file = File.ReadAllBytes(path);
			Dictionary<string, string> head = new Dictionary<string, string>();
			int pos = 0;
			bool end = false;
			// The header is read one block of 36 cards at a time, and the block holding END is
			// always finished. So `pos` stops on a 2880-byte boundary where the data begins; for
			// example, END in the first block leaves `pos` at 2880.
			while (!end)
			{
				// 2880 バイトのブロックに 80 文字のカードが並ぶ
				for (int card = 0; card < 36; card++, pos += 80)
				{
					string line = System.Text.Encoding.ASCII.GetString(file, pos, 80);
					string key = line.Substring(0, 8).Trim();
					if (key == "END")
					{
						end = true;
					}
					else if (line.Length > 10 && line[8] == '=' && !head.ContainsKey(key))
					{
						string val = line.Substring(10);
						int slash = val.IndexOf('/');
						// A "/ comment" is cut only when the value has no quote, so a slash inside
						// a quoted string survives. Quotes are then trimmed off.
						if (slash >= 0 && val.IndexOf('\'') < 0) val = val.Substring(0, slash);
						head[key] = val.Trim().Trim('\'').Trim();
					}
				}
			}
			// The invariant culture makes '.' the decimal separator whatever the PC's regional
			// settings are.
			System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
			int bitpix = int.Parse(head["BITPIX"], inv);
			int width = int.Parse(head["NAXIS1"], inv);
			int height = int.Parse(head["NAXIS2"], inv);
			double bzero = head.ContainsKey("BZERO") ? double.Parse(head["BZERO"], inv) : 0;
			double bscale = head.ContainsKey("BSCALE") ? double.Parse(head["BSCALE"], inv) : 1;
			// Bytes per pixel: BITPIX 8 gives 1, 16 gives 2, 32 and -32 give 4, and -64 gives 8.
			int bytes = Math.Abs(bitpix) / 8;
			double[] val2 = new double[width * height];
			byte[] b = new byte[8];
			for (int i = 0; i < val2.Length; i++)
			{
				// ビッグエンディアン
				for (int k = 0; k < bytes; k++) b[k] = file[pos + i * bytes + bytes - 1 - k];
				double raw;
				switch (bitpix)
				{
					case 8: raw = b[0]; break;
					case 16: raw = BitConverter.ToInt16(b, 0); break;
					case 32: raw = BitConverter.ToInt32(b, 0); break;
					case -32: raw = BitConverter.ToSingle(b, 0); break;
					default: raw = BitConverter.ToDouble(b, 0); break;
				}
				// Physical value = BZERO + BSCALE × raw. For example, with BZERO 32768 a stored
				// -32768 becomes 0.
				val2[i] = bzero + bscale * raw;
			}
			double black, white;
			// The header's CBLACK and CWHITE are used only when the setting allows it and both
			// keys are present.
			if (PCset.current.use_existent && head.ContainsKey("CBLACK") && head.ContainsKey("CWHITE"))
			{
				black = double.Parse(head["CBLACK"], inv);
				white = double.Parse(head["CWHITE"], inv);
			}
			else
			{
				// 暗い方と明るい方から数えた画素の割合を黒と白にする
				double[] sorted = (double[])val2.Clone();
				Array.Sort(sorted);
				int n = sorted.Length;
				// Black and white are percentiles of the sorted values. With a million pixels and
				// the default trims 0.2 and 0.0001, black is sorted[200000] and white is
				// sorted[999899]. The clamps keep both indices in range.
				black = sorted[Math.Min(n - 1, (int)(PCset.current.FITS_dark_trim * n))];
				white = sorted[Math.Max(0, n - 1 - (int)(PCset.current.FITS_bright_trim * n))];
			}
			// Falling back to 1 avoids dividing by zero or by a negative range when white ≤ black.
			double range = (white > black) ? white - black : 1;
			Bitmap bm = new Bitmap(width, height, PixelFormat.Format24bppRgb);
			BitmapData bmd = bm.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
			// Rows are addressed through `Stride` because each row can be padded past 3 × width
			// bytes.
			byte* pt = (byte*)(void*)bmd.Scan0;
			for (int y = 0; y < height; y++)
			{
				for (int x = 0; x < width; x++)
				{
					// FITS の1行目は画像の下端
					double v = (val2[(height - 1 - y) * width + x] - black) * 255 / range;
					byte g = (byte)Math.Max(0, Math.Min(255, v));
					int n = bmd.Stride * y + 3 * x;
					// The same value goes into B, G and R, which gives grey.
					pt[n] = g; pt[n + 1] = g; pt[n + 2] = g;
				}
			}
			bm.UnlockBits(bmd);
			return bm;
		}
		#endregion

		#region 測定
		private void openbtn_Click(object sender, EventArgs e)
		{
			if (filedia.ShowDialog(this) == DialogResult.OK)
			{
				// 名前の順に測る
				string[] files = filedia.FileNames;
				// An ordinal sort makes the measuring order follow file names regardless of
				// culture.
				Array.Sort(files, StringComparer.Ordinal);
				open(files);
			}
		}
		internal void open(string[] files)
		{
			foreach (string f in files) pending.Enqueue(f);
			process();
		}
		// 待っている画像を順に測る。測定枠が無ければ最初の画像を表示して待つ
		internal void process()
		{
			// A nested call returns at once; the outer loop goes on to drain anything queued
			// meanwhile.
			if (processing) return;
			processing = true;
			try
			{
				while (pending.Count > 0)
				{
					// Without a box, the first image is shown but left in the queue (`Peek`), and
					// the method returns. `set_box` calls `process` again once the user clicks,
					// and the `finally` still clears `processing`.
					if (!boxset)
					{
						show(getImage(pending.Peek()));
						filedia.FileName = pending.Peek();
						guide.Visible = true;
						return;
					}
					measure(pending.Dequeue());
				}
			}
			finally
			{
				processing = false;
			}
		}
		private void show(Bitmap bm)
		{
			// The picture box gets the new bitmap before the old one is disposed, so it never
			// paints a disposed image. Showing an image also enables the analysis menu.
			picture.Image = bm;
			if (image != null) image.Dispose();
			image = bm;
			setting_menu_control5.Enabled = true;
		}
		private void measure(string path)
		{
			Bitmap bm = getImage(path);
			filedia.FileName = path;
			show(bm);
			// A square of side `ss` centred on the box. For example, `ss` 100 at (500,300) gives
			// (450,250,100,100).
			Rectangle box = new Rectangle(boxcenter.X - ss / 2, boxcenter.Y - ss / 2, ss, ss);
			Trial t = new Trial(bm, box, new Size(64, 64), path, PCset.current, false);
			double last = PS_pos;
			// The controller's current position is used only when the trial is flagged `maybeAUTO`
			// and the controller reports `is_org`. Otherwise the `posent` dialog starts from the
			// previous position, and `PS_pos` is read as its result.
			if (t.maybeAUTO && ctrl != null && ctrl.setval.is_org)
			{
				PS_pos = ctrl.setval.Dcurrent_position;
			}
			else
			{
				using (posent p = new posent(this, PS_pos))
				{
					// Mono は表題の無い大きさのままにするので、表題付きで測り直す
					p.ClientSize = p.ClientSize;
					p.ShowDialog(this);
				}
			}
			// `Double.MaxValue` means cancel: the previous position is restored, the trial is
			// discarded, the rest of the queue is dropped and capture stops.
			if (PS_pos == Double.MaxValue)
			{
				// 位置情報入力で中止
				PS_pos = last;
				t.Dispose();
				pending.Clear();
				stop_capture();
				return;
			}
			t.Tposition = PS_pos;
			// `order` is the trial's index in `trials`.
			t.order = trials.Count;
			trials.Add(t);
			thumbs.Controls.Add(t.Tpbox);
			thumbs.ScrollControlIntoView(t.Tpbox);
			// The box follows the star found in this image, so the next image is measured around
			// its new place.
			if (PCset.current.usecetering)
			{
				boxcenter = t.get_center(PCset.current.usebrightest, PCset.current.sensitization);
			}
			if (vertical != null && vertical.Visible)
			{
				vertical.VerticalPixel(t.VP);
			}
			if (ana != null)
			{
				ana.sampling(t);
			}
			fit();
			picture.Invalidate();
		}
		// 3か所以上の位置で測れたら、面積の放物線の頂点を最良焦点とする
		private void fit()
		{
			// A parabola needs at least three distinct positions. Repeated positions are still all
			// passed to the fit.
			List<double> positions = new List<double>();
			foreach (Trial t in trials)
			{
				if (!positions.Contains(t.Tposition)) positions.Add(t.Tposition);
			}
			if (positions.Count < 3) return;
			double[,] D = new double[trials.Count, 2];
			for (int i = 0; i < trials.Count; i++)
			{
				D[i, 0] = trials[i].Tposition;
				D[i, 1] = trials[i].Tfsize[PCset.current.slicelevel];
			}
			double a, b, c;
			Dai1math.GLS(D, out a, out b, out c);
			// A vertex is taken only when the parabola opens upward; otherwise the previous
			// `bestfocus` and label remain. For example, a = 2 and b = -8 give 2.000.
			if (a > 0)
			{
				bestfocus = -b / (2 * a);
				bestlabel.Text = LC.get_massage("最良焦点") + " " + bestfocus.ToString("0.000") + " mm";
			}
		}
		// 測定枠を置く
		private void picture_MouseDown(object sender, MouseEventArgs e)
		{
			if (image == null) return;
			float scale;
			PointF off;
			get_scale(out scale, out off);
			// Reverses the zoom mapping: image = (screen − off) / scale. For example, scale 0.5
			// and off (0,0) turn a click at (200,150) into (400,300).
			set_box(new Point((int)((e.X - off.X) / scale), (int)((e.Y - off.Y) / scale)));
		}
		internal void set_box(Point center)
		{
			boxcenter = center;
			boxset = true;
			guide.Visible = false;
			picture.Invalidate();
			// Placing the box resumes any images left waiting.
			process();
		}
		// 画像座標から表示座標への倍率と原点
		private void get_scale(out float scale, out PointF off)
		{
			Image im = picture.Image;
			// Zoom mode fits the whole image and centres it. For example, an 800×500 box showing a
			// 1000×500 image gives scale = min(0.8, 1.0) = 0.8 and off = (0, 50).
			scale = Math.Min((float)picture.ClientSize.Width / im.Width, (float)picture.ClientSize.Height / im.Height);
			off = new PointF((picture.ClientSize.Width - im.Width * scale) / 2, (picture.ClientSize.Height - im.Height * scale) / 2);
		}
		// ファインダー円と測定枠を描く
		private void picture_Paint(object sender, PaintEventArgs e)
		{
			if (picture.Image == null) return;
			float scale;
			PointF off;
			get_scale(out scale, out off);
			Image im = picture.Image;
			float cx = off.X + im.Width * scale / 2;
			float cy = off.Y + im.Height * scale / 2;
			// The finder circle diameters are ratios of the displayed image diagonal; the defaults
			// are 0.4 and 0.15.
			double diagonal = Math.Sqrt((double)im.Width * im.Width + (double)im.Height * im.Height) * scale;
			using (Pen pen = new Pen(get_defcolor()))
			{
				foreach (float ratio in new float[] { PCset.current.finder_dia_out, PCset.current.finder_dia_in })
				{
					float d = (float)(ratio * diagonal);
					e.Graphics.DrawEllipse(pen, cx - d / 2, cy - d / 2, d, d);
				}
			}
			if (boxset && image != null)
			{
				// The box is drawn in the autofocus colour while the controller's release thread
				// runs.
				using (Pen pen = new Pen(autofocusing ? get_defcolor2() : get_defcolor(), 2))
				{
					e.Graphics.DrawRectangle(pen, off.X + (boxcenter.X - ss / 2) * scale, off.Y + (boxcenter.Y - ss / 2) * scale, ss * scale, ss * scale);
				}
			}
		}
		#endregion

		#region キャプチャ
		private string capture_text()
		{
			return LC.get_massage(capture_start ? "キャプチャ停止" : "キャプチャ開始");
		}
		private void capturebtn_Click(object sender, EventArgs e)
		{
			if (capture_start) stop_capture(); else start_capture();
		}
		// 画像フォルダーの監視を始める。今ある画像は対象外
		internal bool start_capture()
		{
			if (!Directory.Exists(PCset.current.target_folder))
			{
				MessageBox.Show(LC.get_massage("不正な画像フォルダーです。"), this.Text);
				return false;
			}
			seen.Clear();
			// Files already in the folder are marked seen, so only files that appear after start
			// are measured.
			foreach (string f in Directory.GetFiles(PCset.current.target_folder)) seen.Add(f);
			capture_began = DateTime.Now;
			got_first = false;
			capture_start = true;
			capturebtn.Text = capture_text();
			capture_timer.Start();
			return true;
		}
		internal void stop_capture()
		{
			capture_timer.Stop();
			capture_start = false;
			capturebtn.Text = capture_text();
		}
		private void capture_timer_Tick(object sender, EventArgs e)
		{
			// A tick that arrives during a measurement is skipped, and the folder is scanned again
			// on the next one.
			if (processing) return;
			List<string> files = new List<string>(Directory.GetFiles(PCset.current.target_folder));
			files.Sort(StringComparer.Ordinal);
			foreach (string f in files)
			{
				if (seen.Contains(f) || Array.IndexOf(image_ext, Path.GetExtension(f).ToLower()) < 0) continue;
				try
				{
					// 書き込み中なら次の機会に
					using (FileStream fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.None)) { }
				}
				catch (IOException)
				{
					continue;
				}
				seen.Add(f);
				pending.Enqueue(f);
				got_first = true;
			}
			// The time limit (default 30 s) applies only until the first image arrives.
			if (!got_first && (DateTime.Now - capture_began).TotalSeconds > PCset.current.expiration)
			{
				stop_capture();
				MessageBox.Show(LC.get_massage("画像が届きませんでした。キャプチャを終了します。"), this.Text);
				return;
			}
			// 位置情報入力の間は監視を止める
			capture_timer.Stop();
			process();
			// The timer restarts only if capture is still on; a cancelled position input stops
			// capture inside `measure`.
			if (capture_start) capture_timer.Start();
		}
		#endregion

		#region 各画面
		internal string setting_menu_form_text(bool closed)
		{
			return LC.get_massage(closed ? "パラメータ設定" : "パラメータ設定中");
		}
		private void setting_menu_form_Click(object sender, EventArgs e)
		{
			// Only one settings window at a time; a second click brings it to the front.
			if (setform != null && !setform.IsDisposed)
			{
				setform.Activate();
				return;
			}
			setform = new settingform(this);
			setting_menu_form.Text = setting_menu_form_text(false);
			setform.Show(this);
		}
		internal void setting_menu_control5_text(bool open)
		{
			setting_menu_control5.Text = LC.get_massage(open ? "フォーカス解析終了" : "フォーカス解析");
			setting_menu_control5.Checked = open;
		}
		// フォーカス解析を開く・閉じる
		internal void setting_menu_control5_Click(object sender, EventArgs e)
		{
			// The menu item toggles the analysis window. The item is enabled only after `show` has
			// set `image`, so `sample_init` receives a bitmap.
			if (ana != null)
			{
				ana.Close();
				ana = null;
				setting_menu_control5_text(false);
				return;
			}
			ana = new analysis(this);
			ana.Show(this);
			ana.sample_init(image, 8, 6);
			setting_menu_control5_text(true);
		}
		private void finderbtn_Click(object sender, EventArgs e)
		{
			using (circles c = new circles(this))
			{
				// Reassigning `ClientSize` works around the same Mono sizing issue noted in
				// `measure`.
				c.ClientSize = c.ClientSize;
				c.ShowDialog(this);
			}
			picture.Invalidate();
		}
		private void verticalbtn_Click(object sender, EventArgs e)
		{
			if (vertical == null)
			{
				vertical = new Vertical();
				vertical.Owner = this;
				vertical.StartPosition = FormStartPosition.Manual;
				// Created once, beside the main form, and afterwards only hidden and shown again.
				vertical.Location = new Point(this.Right, this.Top);
			}
			if (vertical.Visible)
			{
				vertical.Hide();
				return;
			}
			vertical.Show();
			// A freshly shown window gets the latest trial's `VP` at once instead of waiting for
			// the next measurement.
			if (trials.Count > 0) vertical.VerticalPixel(trials[trials.Count - 1].VP);
		}
		private void controllerbtn_Click(object sender, EventArgs e)
		{
			if (ctrl != null)
			{
				ctrl.Close();
				return;
			}
			ctrl = new Controller(this);
			// Clearing `ctrl` on close means the next click creates a new controller, and
			// `autofocusing` becomes false.
			ctrl.FormClosed += delegate { ctrl = null; };
			ctrl.Show(this);
		}
		#endregion

		private void Focuser_FormClosing(object sender, FormClosingEventArgs e)
		{
			// The timer is stopped and child windows are closed before the settings are saved.
			stop_capture();
			if (ctrl != null) ctrl.Close();
			// The click handler is reused so the analysis window closes and the menu text resets.
			if (ana != null) setting_menu_control5_Click(this, EventArgs.Empty);
			PCset.save();
		}
	}
}
