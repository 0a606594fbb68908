/*
 * A tool window that plots one analysis region's sample values against focuser position, with a
 * least-squares parabola and, when it opens upward, its vertex. Its data come from the owning
 * `analysis` form's `images` and `samples` tables, which are keyed by strings.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace mivoTro
{
	/// <summary>
	/// フォーカス解析の1領域の面積を位置に対して描き、放物線とその頂点を示す
	/// </summary>
	public class graph : System.Windows.Forms.Form
	{
		private System.ComponentModel.Container components = null;
		private PictureBox plot;
		private Focuser pForm;
		// 領域番号
		private int region;

		public graph(Focuser pForm, int region)
		{
			InitializeComponent();
			this.pForm = pForm;
			this.region = region;
			// The title is translated, then the region number is appended.
			this.Text = pForm.LC.get_massage(this.Text) + " " + region.ToString();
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
			this.plot = new PictureBox();
			((System.ComponentModel.ISupportInitialize)(this.plot)).BeginInit();
			this.SuspendLayout();
			this.plot.BackColor = Color.Black;
			this.plot.Dock = DockStyle.Fill;
			this.plot.Name = "plot";
			this.plot.TabStop = false;
			this.AutoScaleMode = AutoScaleMode.None;
			this.BackColor = Color.FromArgb(20, 0, 0);
			this.ClientSize = new Size(360, 240);
			this.Controls.Add(this.plot);
			this.ForeColor = Color.Silver;
			this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
			this.Name = "graph";
			this.ShowInTaskbar = false;
			this.Text = "領域グラフ";
			((System.ComponentModel.ISupportInitialize)(this.plot)).EndInit();
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// 面積と位置のグラフを描く。level が負なら既定評価レベル。二つの旗はいつも false で
		/// 呼ばれ、その描き方だけを持つ
		/// </summary>
		internal void draw_graph(bool all, int level, bool save)
		{
			if (level < 0) level = pForm.PCset.current.slicelevel;
			// The owner must be an `analysis` form, or the cast throws.
			analysis owner = (analysis)this.Owner;
			int n = owner.images.Count;
			double[,] D = new double[n, 2];
			for (int j = 0; j < n; j++)
			{
				// Keys are "j" and "j-region"; image 2 in region 5, for example, is "2-5". Each
				// sample array is indexed by level.
				D[j, 0] = ((sampleImage)owner.images[j.ToString()]).position;
				D[j, 1] = ((int[])owner.samples[j.ToString() + "-" + region.ToString()])[level];
			}
			Bitmap bm = new Bitmap(plot.ClientSize.Width, plot.ClientSize.Height);
			Graphics g = Graphics.FromImage(bm);
			g.Clear(Color.Black);
			if (n > 0)
			{
				// `ymax` starts at 1, so the y scale is never zero.
				double xmin = double.MaxValue, xmax = double.MinValue, ymax = 1;
				for (int j = 0; j < n; j++)
				{
					xmin = Math.Min(xmin, D[j, 0]);
					xmax = Math.Max(xmax, D[j, 0]);
					ymax = Math.Max(ymax, D[j, 1]);
				}
				// When all positions are equal, the x range is widened by ±1 to avoid dividing by
				// zero.
				if (xmax == xmin) { xmin -= 1; xmax += 1; }
				int m = 24;
				float w = bm.Width - 2 * m, h = bm.Height - 2 * m;
				Func<double, float> X = x => (float)(m + (x - xmin) / (xmax - xmin) * w);
				// Zero sits at the bottom, and the top is 1.1 × ymax for headroom. For example,
				// with h 192 and ymax 100, y = 100 lands about 17 px below the frame top.
				Func<double, float> Y = y => (float)(m + h - y / (ymax * 1.1) * h);
				Font font = new Font("Arial", 8);
				g.DrawRectangle(Pens.Gray, m, m, w, h);
				g.DrawString(xmin.ToString("0.000"), font, Brushes.Silver, m, m + h + 2);
				g.DrawString(xmax.ToString("0.000"), font, Brushes.Silver, m + w - 36, m + h + 2);
				for (int j = 0; j < n; j++)
				{
					g.FillEllipse(Brushes.White, X(D[j, 0]) - 3, Y(D[j, 1]) - 3, 6, 6);
				}
				double a, b, c;
				Dai1math.GLS(D, out a, out b, out c);
				// All-zero coefficients are treated as no fit, and no curve is drawn.
				if (a != 0 || b != 0 || c != 0)
				{
					// The curve is drawn through 101 evenly spaced x values across the plotted
					// range.
					PointF[] curve = new PointF[101];
					for (int i = 0; i <= 100; i++)
					{
						double x = xmin + (xmax - xmin) * i / 100;
						curve[i] = new PointF(X(x), Y(a * x * x + b * x + c));
					}
					g.DrawLines(new Pen(pForm.get_defcolor()), curve);
					if (a > 0)
					{
						// The vertex is at −b / 2a, drawn as a red line with its value.
						double top = -b / (2 * a);
						g.DrawLine(Pens.Red, X(top), m, X(top), m + h);
						g.DrawString(pForm.LC.get_massage("焦点") + " " + top.ToString("0.000"), font, Brushes.Red, m + 2, 2);
					}
				}
				font.Dispose();
			}
			g.Dispose();
			// The previous bitmap is disposed before the new one is assigned.
			if (plot.Image != null) plot.Image.Dispose();
			plot.Image = bm;
		}
	}
}
