/*
 * Shows a borderless, half-transparent 64 by 200 window whose picture box plots blue, green and
 * red brightness, one point per row of a byte[rows, 3] array. A value of 0 sits at the right edge
 * and 255 near the left, and the first row is drawn at the top. Each VerticalPixel call draws into
 * a new bitmap and sets it as the picture box image. Dispose and the Closing handler dispose the
 * bitmap held in vB.
 */
using System.Drawing;
using System.Windows.Forms;

namespace mivoTro {
	// 垂直位置表示フォーム
	public class Vertical : System.Windows.Forms.Form {
		private System.ComponentModel.Container components = null;
		private PictureBox Vgraph;

		private Bitmap vB;
		internal byte[,] VP;	// byte[lines, BGR]型データ

		public Vertical() {
			this.InitializeComponent();
			// ヘルプボタンを消す
			this.HelpButton = false;
			// 枠を消す
			this.FormBorderStyle    = FormBorderStyle.None;
			// This size replaces the 116 by 200 set in InitializeComponent, and the docked picture
			// box fills it.
			this.ClientSize = new System.Drawing.Size(64 , 200) ;
		}
		// オブジェクトの破棄
		protected override void Dispose(bool disposing) {
			if(disposing && (components != null)) {
				components.Dispose();
				if(vB != null) vB.Dispose();
			}
			base.Dispose(disposing);
		}
		#region Windows フォーム デザイナで生成されたコード
		private void InitializeComponent() {
			this.Vgraph = new PictureBox();
			((System.ComponentModel.ISupportInitialize)(this.Vgraph)).BeginInit();
			this.SuspendLayout();

			// Vgraph
			this.Vgraph.BackColor = Color.White;
			this.Vgraph.BorderStyle = BorderStyle.FixedSingle;
			this.Vgraph.Dock = DockStyle.Fill;
			this.Vgraph.Location = new Point(0, 0);
			this.Vgraph.Name = "Vgraph";
			this.Vgraph.Size = new Size(116, 200);
			this.Vgraph.TabIndex = 5;
			this.Vgraph.TabStop = false;

			// Vertical
			this.AutoScaleMode = AutoScaleMode.None;
			this.BackColor = Color.White;
			this.ClientSize = new Size(116, 200);
			this.ControlBox = false;
			this.Controls.Add(this.Vgraph);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new Size(1, 1);
			this.Name = "Vertical";
			this.Opacity = 0.5;
			this.ShowInTaskbar = false;
			this.Text = "Vertical";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.Vertical_Closing);
			((System.ComponentModel.ISupportInitialize)(this.Vgraph)).EndInit();
			this.ResumeLayout(false);
		}
		#endregion

		// 表示内容を構築する
		internal void VerticalPixel(byte[,] VP) {
			this.VP = VP;
			Graphics dc = null;
			Pen pen = null;
			this.vB = new Bitmap(Vgraph.Width, Vgraph.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
			dc = Graphics.FromImage(vB);
			dc.Clear(Vgraph.BackColor);
			// VP.Length counts every element, so dividing by 3 gives the row count; 400 rows on a
			// height of 200 give dy = 0.5. With no rows, the VP[0, i] read below throws.
			double dy = (double)Vgraph.Height / (double)(VP.Length/3);
			// 軸スケール
			double o = Vgraph.Width / 256.0;
			for(int i=0; i<3; i++) {

				switch(i) {
					case 0: pen = new Pen(Color.Blue); break;
					case 1: pen = new Pen(Color.Green); break;
					case 2: pen = new Pen(Color.Red); break;
				}
				// Starts at the first row, so the first segment has zero length.
				Point prev = new Point(Vgraph.Width-1 - (int)(VP[0, i]*o), (int)(dy*0));
				for(int p=0; p<VP.Length/3; p++) {
					Point now = new Point(Vgraph.Width-1 - (int)(VP[p, i]*o), (int)(dy*p));
					dc.DrawLine(pen, prev, now);
					prev = now;
				}
				pen.Dispose();
			}
			// 前回の画像を破棄する
			if(Vgraph.Image != null) Vgraph.Image.Dispose();
			Vgraph.Image = vB;
			dc.Dispose();
		}

		// フォームを閉じるとき背景画像を破棄する
		private void Vertical_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
			if(vB != null) vB.Dispose();
		}
	}
}
