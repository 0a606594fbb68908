/*
 * Measures focus across a grid of regions in a series of images. sample_init divides a reference
 * bitmap into Hdev by Vdev cells and finds one star centre per cell with get_center. make_samples
 * keeps only centres that are far enough from the edges and from each other, and stores them as
 * sampleScope entries. Each call to sampling adds one image taken at a focuser position and
 * measures nine thresholded spot areas per region with get_focussize. Once three or more images
 * exist, it fits a parabola of area against position for every region and threshold, and keeps the
 * vertex of the best fit. DrawScope overlays these results with Distribution's mean and spread,
 * and closing writes every measurement to a CSV file.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO ;

namespace mivoTro
{
	/// <summary>
	/// analysis の概要の説明
	/// </summary>
	public class analysis : System.Windows.Forms.Form
	{
		private System.Windows.Forms.PictureBox originalpicture;
		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Parent form. It supplies the current settings in PCset.current, the language converter,
		/// image loading, and the file dialog whose folder receives the CSV.
		/// </summary>
		private Focuser pForm ;
		/// <summary>
		/// Reference image from which the grid and star centres come. sample_init replaces it only
		/// when the grid shape or box half-size changes.
		/// </summary>
		private Bitmap template = null ;
		/// <summary>
		/// Image currently being measured. sampling sets it and get_focussize reads it.
		/// </summary>
		private Bitmap sampleImage = null ;
		/// <summary>
		/// Grid columns and rows. sample_init overwrites these defaults.
		/// </summary>
		private int Hdev = 8 ;
		private int Vdev = 6 ;
		/// <summary>
		/// Half width and half height of each measuring box. They come from pForm.ss / 2 and are
		/// clamped to half a grid cell.
		/// </summary>
		private int hw ;
		private int hh ;
		/// <summary>
		/// One candidate centre per grid cell, indexed column + Hdev * row. The value (-1,-1) marks
		/// a rejected cell.
		/// </summary>
		private Point[] Mscopes = null ;
		private sampleScope[] scopes = null ;
		/// <summary>
		/// For each region, the threshold index 0..8 whose parabola fitted best, or -1 until some
		/// fit is accepted.
		/// </summary>
		private int[] optimallevel = null ;
		/// <summary>
		/// For each region, the normalised residual of that fit. It starts above fiterrlimit, so
		/// regions that were never fitted fail the limit test.
		/// </summary>
		private double[] fiterr = null ;

		/// <summary>
		/// Keyed by the image number as a string ("0", "1", ...). The numbers are dense from zero,
		/// so they double as loop indices.
		/// </summary>
		internal Hashtable images = new Hashtable() ;
		/// <summary>
		/// Keyed "image-region", for example "2-5" for image 2 and region 5. Each value is the
		/// int[9] of spot areas.
		/// </summary>
		internal Hashtable samples = new Hashtable() ;
		/// <summary>
		/// Open graph windows, keyed by the region index as an int.
		/// </summary>
		private Hashtable graphs = new Hashtable() ;
		/// <summary>
		/// Last mouse position, converted to template pixels. The double-click hit test uses it.
		/// </summary>
		private int sx, sy ;
		/// <summary>
		/// Window title captured at load. DrawScope uses it as the prefix for the AVE/SD title.
		/// </summary>
		private string thistext = "" ;
		/// <summary>
		/// Stays None until FormClosed records a user close. After that, Closing events no longer
		/// write the CSV.
		/// </summary>
		private CloseReason closereason = CloseReason.None ;
		/// <summary>
		/// Scratch bitmap the size of one measuring box. sampling reuses it for every region while
		/// recentring.
		/// </summary>
		private Bitmap BW = null ;

		public analysis(Focuser pForm)
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
			this.pForm = pForm;
			//backcolor
			this.BackColor = System.Drawing.Color.FromArgb(20,0,0) ;
			this.ForeColor = System.Drawing.Color.Red ;
			HelpButton = false ;
			//change lang
			change_the_world() ;
		}

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
				// The bitmaps this form created are disposed here. The tables are only emptied.
				if (template != null) {
					template.Dispose() ;
				}
				if (sampleImage != null) {
					sampleImage.Dispose() ;
				}
				if (BW != null) {
					BW.Dispose () ;
				}
				images.Clear() ;
				samples.Clear() ;
				graphs.Clear() ;
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナで生成されたコード
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(analysis));
			this.originalpicture = new System.Windows.Forms.PictureBox();
			((System.ComponentModel.ISupportInitialize)(this.originalpicture)).BeginInit();
			this.SuspendLayout();
			// 
			// originalpicture
			// 
			this.originalpicture.Dock = System.Windows.Forms.DockStyle.Fill;
			this.originalpicture.Location = new System.Drawing.Point(0, 0);
			this.originalpicture.Name = "originalpicture";
			this.originalpicture.Size = new System.Drawing.Size(632, 446);
			this.originalpicture.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.originalpicture.TabIndex = 10;
			this.originalpicture.TabStop = false;
			this.originalpicture.DoubleClick += new System.EventHandler(this.originalpicture_DoubleClick);
			this.originalpicture.MouseMove += new System.Windows.Forms.MouseEventHandler(this.originalpicture_MouseMove);
			// 
			// analysis
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(20)), ((System.Byte)(0)), ((System.Byte)(0)));
			this.ClientSize = new System.Drawing.Size(632, 446);
			this.Controls.Add(this.originalpicture);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "analysis";
			this.Text = "フォーカス解析";
			this.Load += new System.EventHandler(this.analysis_Load);
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.analysis_FormClosed);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.analysis_Closing);
			this.Resize += new System.EventHandler(this.analysis_Resize);
			((System.ComponentModel.ISupportInitialize)(this.originalpicture)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		internal void sample_init (Bitmap BM,int Hdev,int Vdev) 
		{
			// Rebuilds the regions only when there is no reference yet, the grid shape changed, or
			// hh no longer equals pForm.ss / 2. Otherwise the existing regions stay.
			if (template == null || this.Hdev != Hdev || this.Vdev != Vdev || hh != pForm.ss / 2) {
				// The bitmaps of the regions being replaced are disposed first.
				if (template != null) {
					template.Dispose() ;
				}
				if (BW != null) {
					BW.Dispose () ;
				}
				template = new Bitmap (BM) ;
				this.Hdev = Hdev ;
				this.Vdev = Vdev ;
				Mscopes = new Point [Hdev * Vdev] ;
				scopes = null ;
				originalpicture.Image = template ;
				hw = pForm.ss / 2 ;
				hh = pForm.ss / 2 ;
				// Clamps each box to half a cell. For example, a 1600-pixel-wide image with Hdev 8
				// gives mw = 100, so ss = 300 yields hw = 100.
				int mw = template.Width / Hdev / 2 ;
				int mh = template.Height / Vdev / 2 ;
				if (hw > mw) {
					hw = mw ;
				}
				if (hh > mh) {
					hh = mh ;
				}
				// make_samples needs hw and hh already set, because it rejects centres closer than
				// those to an edge. BW is then sized from the final box.
				make_samples (pForm.PCset.current.senselevel) ;
				BW = new Bitmap (2 * hw , 2 * hh , System.Drawing.Imaging.PixelFormat.Format24bppRgb ) ;
			}
			// Earlier measurements are always discarded, so every call starts a new focus series.
			images.Clear() ;
			samples.Clear() ;
			// Calls the resize handler directly to fit the window to the image's aspect ratio and
			// redraw.
			analysis_Resize (this,new System.EventArgs()) ;

		}
		/// <summary>
		/// Passes the title and control texts through the parent's language converter.
		/// </summary>
		private void change_the_world () 
		{
			this.Text = pForm.LC.get_massage (this.Text) ;
			pForm.LC.convert (this.Controls,null) ;
		}
		internal void sampling (Trial t) 
		{
			// The image number is images.Count, so images and samples must always be cleared
			// together for the keys to stay in step.
			sampleImage s = new sampleImage(images.Count,t.Tposition,t.Tpath) ;
			images.Add (s.no.ToString(),s) ;
			if (this.sampleImage != null) {
				this.sampleImage.Dispose() ;
			}
			this.sampleImage = pForm.getImage(s.path) ;
			Graphics gr = Graphics.FromImage (BW) ;
			Rectangle TRects = new Rectangle (0,0,2*hw,2*hh) ;
			for (int i = 0 ; i < scopes.Length ; i++) {
				Rectangle Rects = new Rectangle (scopes[i].center.X - hw,scopes[i].center.Y - hh,2*hw,2*hh) ;
				// With centring on, the box around the stored centre is copied into BW, and
				// get_center runs on that copy. The box then shifts by the spot's offset from the
				// box middle: a spot at (12,9) in a 20 by 16 box (hw 10, hh 8) moves it by
				// (+2,+1). A miss leaves the box as it was.
				if (pForm.PCset.current.usecetering) {
					gr.DrawImage(sampleImage,TRects,Rects,GraphicsUnit.Pixel) ;
					Point cpoint = get_center (BW,pForm.PCset.current.senselevel) ;
					if (cpoint.X >= 0) {
						Rects.X += cpoint.X - hw ;
						Rects.Y += cpoint.Y - hh ;
					}
					
				}
				// The shifted rectangle is measured on the full image. Because scopes[i].center is
				// not updated, each image recentres from the stored centre.
				int[] area = get_focussize (Rects) ;
				samples.Add (s.no.ToString() + "-" + i.ToString(),area) ;
			}
			gr.Dispose() ;
			// A parabola needs at least three positions. With two or fewer images, only the raw
			// areas are stored and nothing is redrawn.
			if (images.Count <= 2) {
				return ; 
			}
			double error,sumerr ;
			double[,] Data = new double[images.Count , 2] ;
			for (int i = 0 ; i < scopes.Length ; i++) {
				error = double.MaxValue ;
				for (int n = 0 ; n < 9 ; n++) {
					double maxpos = double.MinValue ;
					double minpos = double.MaxValue ;
					int maxarea = int.MinValue ;
					int minarea = int.MaxValue ;
					for (int j = 0 ; j < images.Count ; j++) {
						s = (sampleImage) images [j.ToString()] ;
						int [] buf = (int[]) samples [j.ToString() + "-" + i.ToString()] ;
						// Each row of Data is (focuser position, area at threshold n), in image
						// order.
						Data[j,0] = s.position ;
						Data[j,1] = buf[n] ;
						if (maxpos < s.position) {
							maxpos = s.position ;
						}
						if (minpos > s.position) {
							minpos = s.position ;
						}
						if (maxarea < buf[n]) {
							maxarea = buf[n] ;
						}
						if (minarea > buf[n]) {
							minarea = buf[n] ;
						}
					}
					sumerr = double.MaxValue ;
					// Identical positions or identical areas make the fit degenerate. sumerr then
					// stays MaxValue, so this threshold cannot win.
					if (maxpos != minpos && maxarea != minarea) {
						double a,b,c ;
						// GLS yields y = a x² + b x + c. An all-zero result is treated as no fit.
						Dai1math.GLS (Data,out a,out b,out c) ;
						if (a != 0 || b != 0 || c != 0) {
							// Stores the vertex of the parabola: a = 2 and b = -40 give focus 10.
							// The value is stored even if the fit is rejected just below.
							scopes[i].focus[n] = - b / (2 * a) ;
							sumerr = 0 ;
							for (int j = 0 ; j < images.Count ; j++) {
								double Xj = Data[j,0] ;
								double Yj = a * Xj * Xj + b * Xj + c ;
								double e = Data[j,1] - Yj ;
								sumerr += e * e ;
							}
							double mergin = 0 ;
							// A fit is accepted only if a > 0 and the vertex lies within the
							// sampled positions widened by mergin, which is zero here.
							if (a > 0 && minpos-mergin <= scopes[i].focus[n] && scopes[i].focus[n] <= maxpos+mergin ) {
								// Root of the squared residuals, divided by image count and area
								// range, so regions of different brightness can be compared. For
								// example, a residual sum of 400 with 5 images and areas from 30
								// to 130 gives 20 / (5 * 100) = 0.04.
								sumerr = Math.Sqrt(sumerr) / (images.Count * (maxarea != minarea ? maxarea - minarea : 1)) ;
							} else {
								sumerr = double.MaxValue ;
							}
						}
					}
					// The strict comparison keeps the lowest threshold among equal errors. If
					// nothing fits, optimallevel and fiterr keep their earlier values.
					if (error > sumerr) {
						error = sumerr ;
						optimallevel[i] = n ;
						fiterr[i] = sumerr ;
					}
				}
			}
			Data = null ;
			DrawScope (true) ;
		}
		/// <summary>
		/// Counts pixels passing nine thresholds, set at 10% to 90% of the spread between the
		/// darkest and brightest pixel in the box.
		/// </summary>
		private unsafe int[] get_focussize (Rectangle area) 
		{
			int[] slice = new int[9] ;
			int[] area9 = new int[9] ;
			// Clips the box to the image for LockBits. A negative origin moves to zero, and the
			// width or height is trimmed at the far edge.
			if (area.X < 0) {
				area.X = 0 ;
			}
			if (area.Y < 0) {
				area.Y = 0 ;
			}
			if (area.X + area.Width > sampleImage.Width) {
				area.Width = sampleImage.Width - area.X ;
			}
			if (area.Y + area.Height > sampleImage.Height) {
				area.Height = sampleImage.Height - area.Y ;
			}
			System.Drawing.Imaging.BitmapData srcBmpData = null ;
			try {
				srcBmpData = sampleImage.LockBits( area,
					System.Drawing.Imaging.ImageLockMode.ReadOnly,
					System.Drawing.Imaging.PixelFormat.Format24bppRgb ) ;
				int hilevel = int.MinValue ;
				int lolevel = int.MaxValue ;
				int[] levels = new int[srcBmpData.Height*srcBmpData.Width] ;
				// When slicelevel exceeds 100, nothing is counted and nine zeros are returned.
				if (pForm.PCset.current.slicelevel <= 100) {
					byte* bmpPtr = (byte*)(void*)srcBmpData.Scan0 ;
					for (int y = 0 ; y < srcBmpData.Height ; y++) {
						for (int x = 0 ; x < srcBmpData.Width ; x++) {
							try {
								int index = srcBmpData.Stride * y + 3 * x ;
								// Brightness is the sum of the three channels, from 0 to 765, so
								// channel order does not matter.
								int level = bmpPtr [index] + bmpPtr [index + 1] + bmpPtr [index + 2] ;
								if (hilevel < level ) {
									hilevel = level ;
								}
								if (lolevel > level) {
									lolevel = level ;
								}
								levels[y * srcBmpData.Width  + x] = level ;
							} catch (Exception e) {
								System.Console.WriteLine(e.ToString()) ;
								// A failed pixel read returns nine zeros.
								return new int[9] ;
							}
						}
					}
					// With lo 100 and hi 700, dark mode's first threshold is 90% of 600 + 100 =
					// 640 (pixels at or below), and bright mode's is 10% of 600 + 100 = 160
					// (pixels at or above). In both modes, index 0 is the loosest threshold and
					// index 8 the strictest.
					if (pForm.PCset.current.darkpoint) {
						for (int i = 0 ; i < 9 ; i++) {
							slice[i] = (100 - (10 * (i+1))) * (hilevel - lolevel) / 100 + lolevel ;
							for (int p = 0 ; p < levels.Length ; p++) {
								if (levels[p] <= slice[i]) {
									area9[i]++;
								}
							}
						}
					} else {
						for (int i = 0 ; i < 9 ; i++) {
							slice[i] = ((10 * (i+1)) * (hilevel - lolevel) / 100) + lolevel ;
							for (int p = 0 ; p < levels.Length ; p++) {
								if (levels[p] >= slice[i]) {
									area9 [i]++;
								}
							}
						}
					}
				}
				levels = null ;
			} catch {
			} finally {
				// Unlocks only if LockBits succeeded. After any failure, whatever counts were
				// reached are returned.
				if(srcBmpData != null)
					sampleImage.UnlockBits( srcBmpData ) ;
			}
			
			return area9 ;
		}
		/// <summary>
		/// Finds one centre per cell and drops those too near an edge or near an earlier kept
		/// centre. It then sizes scopes, optimallevel and fiterr to the survivors and returns how
		/// many remain.
		/// </summary>
		private int make_samples (int senselevel) 
		{
			int samplewidth = template.Width / Hdev ;
			int sampleheight = template.Height / Vdev ;

			Size sampleSize = new Size (samplewidth , sampleheight) ;
			Rectangle TRects = new Rectangle (new Point (0,0),sampleSize) ;
			Bitmap samp = new Bitmap (sampleSize.Width,sampleSize.Height , System.Drawing.Imaging.PixelFormat.Format24bppRgb ) ;
			// Each cell is copied into samp, so get_center sees only that cell.
			Graphics dc = Graphics.FromImage (samp) ;
			for (int ww = 0 ; ww < Hdev ; ww++) {
				for (int hh = 0 ; hh < Vdev ; hh++) {
					Rectangle Rects = new Rectangle (new Point (samplewidth * ww,sampleheight * hh),sampleSize) ;
					dc.DrawImage(template,TRects,Rects,GraphicsUnit.Pixel) ;
					Point point = get_center(samp,senselevel) ;
					// Converts the cell-local centre to template coordinates. A miss stays
					// (-1,-1).
					if (point.X >= 0) {
						point.X += samplewidth * ww ;
						point.Y += sampleheight * hh ;
					}
					// With Hdev 8, index 9 is column 1, row 1.
					Mscopes[ww + Hdev * hh] = point ;
				}
			}
			dc.Dispose () ;
			samp.Dispose () ;
			// Squared minimum spacing. Two centres closer than hw are treated as one star, and the
			// later one in index order is dropped.
			double distance = hw * hw ;
			for (int i = 0 ; i < (Hdev * Vdev) ; i++) {
				// Rejects centres whose box would cross the image edge. Only centres that survive
				// can suppress later neighbours.
				if (Mscopes[i].X >= 0) {
					if (Mscopes[i].X < hw) {
						Mscopes[i] = new Point (-1,-1) ;
					} else if (template.Width - Mscopes[i].X < hw) {
						Mscopes[i] = new Point (-1,-1) ;
					} else if (Mscopes[i].Y < hh) {
						Mscopes[i] = new Point (-1,-1) ;
					} else if (template.Height - Mscopes[i].Y < hh) {
						Mscopes[i] = new Point (-1,-1) ;
					} else {
						for (int j = i + 1 ; j < (Hdev * Vdev) ; j++) {
							if (Mscopes[j].X >= 0) {
								int x = Mscopes[i].X - Mscopes[j].X ;
								int y = Mscopes[i].Y - Mscopes[j].Y ;
								if (x * x + y * y < distance) {
									Mscopes[j] = new Point (-1,-1) ;
								}
							}
						}
					}
				}
			}
			int buf = 0 ;
			for (int i = 0 ; i < (Hdev * Vdev) ; i++) {
				if (Mscopes[i].X >= 0) {
					buf++;
				}
			}
			scopes = new sampleScope[buf] ;
			optimallevel = new int[buf] ;
			fiterr = new double[buf] ;
			for (int i = 0 ; i < buf ; i++) {
				optimallevel[i] = -1 ;
				// Sets each region to "not fitted": level -1, and an error just above the limit.
				fiterr[i] = pForm.PCset.current.fiterrlimit + 1 ;
			}
			buf = 0 ;
			for (int i = 0 ; i < (Hdev * Vdev) ; i++) {
				if (Mscopes[i].X >= 0) {
					// no keeps the grid cell index. The position in scopes is the region number
					// used by samples, graphs and the CSV.
					scopes[buf++] = new sampleScope (i , Mscopes[i]) ;
				}
			}
			return scopes.Length ;
		}
		/// <summary>
		/// Returns the weighted centroid of the pixels beyond a threshold, in bitmap coordinates.
		/// It returns (-1,-1) when the spot is too faint or no pixel passes. The bitmap stays
		/// locked until each return.
		/// </summary>
		private unsafe Point get_center (Bitmap Tbitmap,int senselevel) 
		{
			if (Tbitmap == null) {
				return new Point(-1,-1) ;
			}
			System.Drawing.Imaging.BitmapData srcBmpData = Tbitmap.LockBits( 
				new Rectangle( 0, 0, Tbitmap.Width, Tbitmap.Height),
				System.Drawing.Imaging.ImageLockMode.ReadOnly,
				System.Drawing.Imaging.PixelFormat.Format24bppRgb ) ;
			int pixelSize = 3 ;
			int i = 0 ;
			int j = 0 ;
			double ox = srcBmpData.Width / 2.0 ;
			double oy = srcBmpData.Height / 2.0 ;
			Point PointMax = new Point (0,0) ;
			Point PointMin = new Point (0,0) ;
			double levelmax = 0 ;
			double sum = 0 ;
			double sum_x = 0 ;
			double sum_y = 0 ;
			int max = int.MinValue ;
			int min = int.MaxValue ;

			int[] levels = new int[srcBmpData.Width * srcBmpData.Height] ;
			try {
				byte* bmpPtr = (byte*)(void*)srcBmpData.Scan0 ;
				for ( i = 0 ; i < srcBmpData.Height ; i++) {
					for (j = 0 ; j < srcBmpData.Width ; j++) {
						int index = srcBmpData.Stride * i+pixelSize*j ;
						int level = bmpPtr [index] + bmpPtr [index + 1] + bmpPtr [index + 2] ;
						if (level > max) {
							max = level ;
						}
						if (level < min) {
							min = level ;
						}
						levels[srcBmpData.Width * i + j] = level ;
					}
				}
			} catch (System.Exception e) {
				// A read failure is only shown. Levels not yet read stay zero.
				MessageBox.Show (e.ToString ()) ;
			}
			if (pForm.PCset.current.darkpoint) {	
				// senselevel is tripled to match the three-channel sum. A dark-mode region whose
				// darkest pixel is above it, or a bright-mode region whose brightest pixel is
				// below it, yields (-1,-1).
				if (min > senselevel * 3) {
					Tbitmap.UnlockBits( srcBmpData ) ;
					srcBmpData = null ;
					return new Point (-1,-1) ;
				}
				// The threshold lies a fraction of the way up the range: min 90, max 690 and a
				// level of 0.5 give 390.
				levelmax = (max - min) * pForm.PCset.current.darklevel + min ;
			} else {
				if (max < senselevel * 3) {
					Tbitmap.UnlockBits( srcBmpData ) ;
					srcBmpData = null ;
					return new Point (-1,-1) ;
				}
				levelmax = (max - min) * pForm.PCset.current.brightlevel + min ;
			}
			// Finds the pixel whose 3 by 3 neighbourhood sum is largest (bright) or smallest
			// (dark). At the borders, the edge row or column is repeated. max and min are reused
			// to hold these sums.
			if (pForm.PCset.current.usebrightest) {
				max = int.MinValue ;
				min = int.MaxValue ;
				for ( i = 0 ; i < srcBmpData.Height ; i++) {
					for (j = 0 ; j < srcBmpData.Width ; j++) {
						int x1 = (j == 0) ? j : j - 1 ;
						int x2 = (j == srcBmpData.Width - 1) ? j : j + 1 ;
						int y1 = (i == 0) ? i : i - 1 ;
						int y2 = (i == srcBmpData.Height - 1) ? i : i + 1 ;
						int index = levels[srcBmpData.Width * y1 + x1] +
							levels[srcBmpData.Width * i + x1] +
							levels[srcBmpData.Width * y2 + x1] +
							levels[srcBmpData.Width * y1 + j] +
							levels[srcBmpData.Width * i + j] +
							levels[srcBmpData.Width * y2 + j] +
							levels[srcBmpData.Width * y1 + x2] +
							levels[srcBmpData.Width * i + x2] +
							levels[srcBmpData.Width * y2 + x2] ;
						if (index > max) {
							max = index ;
							PointMax = new Point (j,i) ;
						}
						if (index < min) {
							min = index ;
							PointMin = new Point (j,i) ;
						}
					}
				}
			}
			sum = 0.0 ;
			Point pbuf = pForm.PCset.current.darkpoint ? PointMin : PointMax ;
			// The radius is a percentage of the bitmap width. It is squared before being passed to
			// Gaussian.
			double r = srcBmpData.Width * pForm.PCset.current.radius / 100.0 ;
			double blurradius = r * r ;

			for ( i = 0 ; i < srcBmpData.Height ; i++) {
				for (j = 0 ; j < srcBmpData.Width ; j++) {
					double P_i = 0.0 ;
					int index = levels[srcBmpData.Width * i + j];
					if (pForm.PCset.current.darkpoint) {
						if (index < levelmax) {
							// Dark pixels are weighted by 765 minus their level, so darker pixels
							// pull the centroid harder.
							P_i = (double)(765 - index)  * pForm.PCset.current.sensitization;
						}
					} else {
						if (index > levelmax) {
							P_i = (double)index *  pForm.PCset.current.sensitization;
						}
					}
					if (P_i > 0.0) {
						if (pForm.PCset.current.usebrightest) {
							// Each weight is scaled by Dai1math.Gaussian of the extreme point,
							// this pixel and blurradius.
							P_i = P_i * Dai1math.Gaussian (pbuf,new Point (j,i),blurradius) ;
						}
						sum = sum + P_i ;
						sum_x = sum_x + (P_i * j) ;
						sum_y = sum_y + (P_i * i) ;
					}
				}
			}
			levels = null ;
			// Weighted mean of the coordinates: weight 1 at x = 4 and weight 3 at x = 8 give (4 +
			// 24) / 4 = 7. The result is truncated to int on return.
			if (sum > 0.0) {
				ox = sum_x / sum ;
				oy = sum_y / sum ;
			} else {
				ox = -1 ;
				oy = -1 ;
			}
			Tbitmap.UnlockBits( srcBmpData ) ;
			srcBmpData = null ;
			return new Point ((int)ox,(int)oy);
		}
		
		/// <summary>
		/// Keeps the client area in the reference's aspect ratio and redraws. It does nothing
		/// before a reference exists or while minimised.
		/// </summary>
		private void analysis_Resize (object sender,System.EventArgs e) 
		{
			if (template == null || this.WindowState == FormWindowState.Minimized) {
				return ;
			}
			lock (this) {
				double sizerate = (double) this.ClientSize.Width / (double) this.ClientSize.Height ;
				Size buf = new Size (this.ClientSize.Width,this.ClientSize.Height) ;
				Size lastsize = buf ;
				double picrate ;
				try {
					Size PS = template.Size ;
					picrate = (double) PS.Width / (double) PS.Height ;
				} catch {
					return ;
				}
				// A window wider than the image takes its width from its height; otherwise the
				// height comes from the width. Gaps of one pixel are ignored. For a 4:3 image in
				// an 800x400 window, the width becomes floor(1.333 * 400) = 533.
				if (picrate != sizerate) {
					if (picrate < sizerate) {
						int height = (int) System.Math.Floor(picrate * lastsize.Height) ;
						if (Math.Abs (height - lastsize.Width) > 1) {
							buf = new Size (height,lastsize.Height) ;
						}
					} else {
						int width = (int) System.Math.Floor(lastsize.Width / picrate) ;
						if (Math.Abs (width - lastsize.Height) > 1) {
							buf = new Size (lastsize.Width,width) ;
						}
					}
				}
				DrawScope (true) ;
				// The handler is detached while ClientSize is set, so the change does not re-enter
				// this method. This only happens in Normal state.
				if (lastsize != buf && this.WindowState == FormWindowState.Normal) {
					this.Resize -= new System.EventHandler (this.analysis_Resize) ;
					this.ClientSize = buf ;
					this.Resize += new System.EventHandler (this.analysis_Resize) ;
					
				}
			}
		}
		/// <summary>
		/// Puts a fresh copy of the reference into the picture. When draw is true, it also paints
		/// the grid, each region's box and number, and a bar and focus value for each fitted
		/// region. The title then shows the mean and SD.
		/// </summary>
		private void DrawScope (bool draw) 
		{
			if (originalpicture.Image == null) {
				return ;
			}
			if (scopes == null) {
				return ;
			}
			if (this.WindowState == FormWindowState.Minimized) {
				return ;
			}
			// Waits a second around a forced collection after each failed copy, repeating until
			// the bitmap can be created. The copy it replaces is disposed, the reference is kept.
			Image old = originalpicture.Image ;
			while (true) {
				try {
					originalpicture.Image = new Bitmap (template) ;
				} catch {
					System.Threading.Thread.Sleep (500) ;
					System.GC.Collect () ;
					System.Threading.Thread.Sleep (500) ;
					continue ;
				}
				break ;
			}
			if (old != template) {
				old.Dispose () ;
			}
			if (!draw) {
				return ;
			}
			Bitmap drawimage = (Bitmap) originalpicture.Image ;
			Graphics gr = Graphics.FromImage (drawimage) ;
			// Line width grows with the downscale from image to picture box: a 3000-pixel image in
			// a 600-pixel box gives 5 + 1 = 6.
			int pwide = drawimage.Width / originalpicture.Width ;
			if (pwide <= 0) {
				pwide = 1 ;
			}
			pwide++ ;
			Pen p = new Pen (Color.Gray) ;
			p.DashStyle = System.Drawing.Drawing2D.DashStyle.Custom ;
			p.DashPattern = new float[] {5.0F,5.0F} ;
			p.Width = pwide ;
			int x = drawimage.Width / Hdev ;
			int y = drawimage.Height / Vdev ;
			for (int i = 1 ; i < Hdev ; i++) {
				gr.DrawLine (p,new Point (x * i,0),new Point (x * i,drawimage.Height)) ;
			}
			for (int i = 1 ; i < Vdev ; i++) {
				gr.DrawLine (p,new Point (0,y * i),new Point (drawimage.Width,y * i)) ;
			}

			p.Dispose() ;
			p = new Pen (Color.White) ;
			p.Width = drawimage.Width / 56 ;
			if (p.Width == 0) {
				p.Width = 1 ;
			}
			Color AC = pForm.get_defcolor();
			Pen cp = new Pen (AC,pwide) ;
			int size = drawimage.Width / 56 ;
			if (size == 0) {
				size = 1 ;
			}
			Font stringFont = new Font ("Arial",size) ;

			SolidBrush sb = new SolidBrush (Color.White) ;
			double mean,sd ;
			Distribution (scopes,out mean , out sd) ;
			for (int i = 0 ; i < scopes.Length ; i++) {
				if (scopes[i] == null) {
					break ;
				}
				int X = scopes[i].center.X ;
				int Y = scopes[i].center.Y ;
				gr.DrawRectangle (cp,new Rectangle (new Point (X - hw,Y - hh),new Size (2 * hw, 2 * hh)));
				float StringX = (float) X + hw ;
				float StringY = (float) Y - 2 * hh ;
				gr.DrawString (i.ToString(),stringFont,sb,StringX,StringY) ;
				// Auto mode uses the best-fit threshold; otherwise it uses slicelevel. A region
				// never fitted falls back to slicelevel.
				int level = (pForm.PCset.current.autolevel ? optimallevel[i] : pForm.PCset.current.slicelevel) ;
				if (level < 0 ) {
					level = pForm.PCset.current.slicelevel ;	
				}
				if (fiterr.Length > i) {
					if (fiterr[i] < pForm.PCset.current.fiterrlimit) {
						// The bar is pink or red above the mean and sky blue or blue below it. The
						// darker colour is used beyond three standard deviations.
						double error = (mean == double.MinValue) ? 0 : scopes[i].focus[level] - mean ;
						if (error >= 0) {
							if (error < 3 * sd) {
								p.Color = Color.LightPink ;
							} else {
								p.Color = Color.Red ;
							}
						} else {
							if (error > -3 * sd) {
								p.Color = Color.LightSkyBlue ;
							} else {
								p.Color = Color.Blue ;
							}
						}
						// The bar is hh long per standard deviation and points upward for positive
						// deviation. Error 0.02, SD 0.01 and hh 20 give 40 pixels. A drawing
						// failure leaves the bar out.
						int len = (int) (hh * error / sd) ;
						try {
							gr.DrawLine (p,new Point (X - 2 * hw,Y),new Point (X - 2 * hw,Y - len));
						} catch {
							len = 0 ;
						}
						StringX = (float) X - (2 * hw / 3) ;
						StringY = (float) Y + hh ;
						gr.DrawString (scopes[i].focus[level].ToString ("#0.000"),stringFont,sb,StringX,StringY) ;
					}
				}
			}
			gr.Dispose() ;
			p.Dispose() ;
			cp.Dispose() ;
			stringFont.Dispose() ;
			sb.Dispose() ;
			while (true) {
				try {
					originalpicture.Image = new Bitmap (drawimage) ;
				} catch {
					System.Threading.Thread.Sleep (500) ;
					System.GC.Collect () ;
					System.Threading.Thread.Sleep (500) ;
					continue ;
				}
				break ;
			}
			drawimage.Dispose() ;
			// A mean of double.MinValue means no region qualified, so blanks are shown.
			string me = (mean == double.MinValue) ? "     " : mean.ToString ("#0.000") ;
			string sdev = (mean == double.MinValue) ? "     " : sd.ToString ("#0.000") ;
			this.Text = thistext + " AVE = " + me + " SD = " + sdev ;
		}
		/// <summary>
		/// Computes the mean and population SD of focus positions, over regions whose own fit
		/// error is under fiterrlimit. Focuses 10, 12 and 14 give a mean of 12 and an
		/// SD of sqrt(8/3) ≈ 1.633. μ = double.MinValue means no region qualified.
		/// </summary>
		private void Distribution (sampleScope[] scopes,out double μ ,out double σ ) 
		{
			μ = 0 ;
			σ = 0 ;
			double val = 0 ;
			int count = 0 ;
			for (int i = 0 ; i < scopes.Length ; i++) {
				int level = (pForm.PCset.current.autolevel ? optimallevel[i] : pForm.PCset.current.slicelevel) ;	
				if (level >= 0 && fiterr.Length > i) {
					if (fiterr[i] < pForm.PCset.current.fiterrlimit) {
						val += scopes[i].focus[level] ;
						count++ ;
					}
				}
			}
			if (count == 0) {
				μ = double.MinValue ;
				return ;
			}
			μ = val / count ;
			val = 0 ;
			count = 0 ;
			for (int i = 0 ; i < scopes.Length ; i++) {
				int level = (pForm.PCset.current.autolevel ? optimallevel[i] : pForm.PCset.current.slicelevel) ;	
				if (level >= 0 && fiterr.Length > i) {
					if (fiterr[i] < pForm.PCset.current.fiterrlimit) {
						val += Math.Pow (μ - scopes[i].focus[level] , 2) ;
						count++ ;
					}
				}
			}
			σ = Math.Sqrt (val / count) ;
		}
		private void analysis_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// FormClosed sets closereason only after this handler runs for a user close, so that
			// close still writes the report and later ones skip it.
			if (closereason != CloseReason.None) {
				return ;
			}
			if (scopes != null) {
				FileInfo fi = new FileInfo (pForm.filedia.FileName) ;
				string dir = fi.DirectoryName ;
				string locstr = @"\" ;
				// Named by the timestamp to the second, in the folder of the parent dialog's file.
				// Reports only collide when two are written in the same second.
				string fname = dir + locstr + System.DateTime.Now.ToString("yyyyMMddHHmmss") + @".csv" ;
				sampleImage SI = null ;
				System.IO.Stream st = new System.IO.FileStream (fname,System.IO.FileMode.Create) ;
				System.IO.StreamWriter sw ;
				// Non-Japanese languages get ASCII with English headers, and Japanese gets
				// Shift_JIS. Both headers have the same 25 columns.
				if (pForm.LC.current_language != "ja") {
					sw = new System.IO.StreamWriter (st,System.Text.Encoding.ASCII);
					sw.WriteLine ("\"sample\",\"Xaxis\",\"Yaxis\",\"imageID\",\"position\",\"10%area\",\"20%area\",\"30%area\",\"40%area\",\"50%area\",\"60%area\",\"70%area\",\"80%area\",\"90%area\",\"10%focus\",\"20%focus\",\"30%focus\",\"40%focus\",\"50%focus\",\"60%focus\",\"70%focus\",\"80%focus\",\"90%focus\",\"optimal level\",\"fit error\"");
				} else {
					sw = new System.IO.StreamWriter (st,System.Text.Encoding.GetEncoding ("Shift_JIS")) ;
					sw.WriteLine ("\"サンプルID\",\"X座標\",\"Y座標\"" +
						",\"画像ID\",\"測定位置\",\"10%面積\",\"20%面積\"" +
						",\"30%面積\",\"40%面積\",\"50%面積\",\"60%面積\"" +
						",\"70%面積\",\"80%面積\",\"90%面積\",\"10%焦点\"" +
						",\"20%焦点\",\"30%焦点\",\"40%焦点\",\"50%焦点\"" +
						",\"60%焦点\",\"70%焦点\",\"80%焦点\",\"90%焦点\"" +
						",\"最適レベル\",\"適合誤差\"") ;

				}
				// Writes one row per region and image, rebuilding the sampling keys. Missing areas
				// stay zero, and focus values never fitted print as double.MaxValue.
				for (int samp = 0 ; samp < scopes.Length ; samp++) {
					for (int img = 0 ; img < images.Count ; img++) {
						int[] area9 = new int[9] ;
						string imgno = img.ToString() ;
						string sampno = img.ToString() + "-" + samp.ToString() ;
						if (images.Contains (imgno)) {
							SI = (sampleImage) images[imgno] ;
						} else {
							SI = null ;
						}
						if (samples.Contains (sampno)) {
							area9 = (int[]) samples[sampno] ;
						}
						if (SI != null) {
							sw.Write ("{0},{1},{2},{3},{4},",samp,scopes[samp].center.X,scopes[samp].center.Y,SI.no,SI.position) ;
							for (int i = 0 ; i < 9 ; i++) {
								sw.Write ("{0},",area9[i]);
							}
							for (int i = 0 ; i < 9 ; i++) {
								sw.Write ("{0},",scopes[samp].focus[i]);
							}
							// Prints the threshold as a percentage: index 2 prints 30, and -1
							// prints 0.
							sw.WriteLine ("{0},{1}",(optimallevel[samp]+1)*10,fiterr[samp]) ;
						}
					}
				}
				double temp = 0 ;
				if (pForm.ctrl != null) {
					settings s = pForm.ctrl.setval;
					temp = s.Temp1 ;
				}
				// Trailer row with the time, the reference resolution and temperature. The
				// temperature is 0 when the parent has no controller.
				sw.WriteLine ("\"DATE\",{0},\"X-RESOLUTION\",{1},\"Y-RESOLUTION\",{2},\"TEMPERATURE\",{3}",System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"),template.Width,template.Height,temp);
				sw.Close();
				
				st.Close();
			}
			// Open graph windows close along with this form.
			foreach (int j in graphs.Keys) {
				((graph)graphs[j]).Close () ;
			}
		}

		private void analysis_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
		{
			// On the first user close, records the reason and resets the parent's menu item
			// through its text setter and click handler.
			if (e.CloseReason == CloseReason.UserClosing && closereason != e.CloseReason) {
				closereason = e.CloseReason ;
				pForm.setting_menu_control5_text(false) ;
				pForm.setting_menu_control5_Click (sender,new System.EventArgs()) ;
			}
		}

		private void originalpicture_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (template != null) {
				// Maps the stretched picture box position to template pixels: x 300 in a 600-wide
				// box over a 3000-wide image gives 1500.
				sx = e.X * template.Width / originalpicture.Width ;
				sy = e.Y * template.Height / originalpicture.Height ;
			}
		}

		/// <summary>
		/// Opens the graph of the region whose box contains the last mouse position. A graph
		/// already open for that region is closed and rebuilt.
		/// </summary>
		private void originalpicture_DoubleClick(object sender, System.EventArgs e)
		{
			if (template == null) {
				return ;
			}
			int i = 0 ;
			for (i = 0 ; i < scopes.Length ; i++) {
				if (scopes[i] == null) {
					return ;
				}
				int X = scopes[i].center.X ;
				int Y = scopes[i].center.Y ;
				if (X - hw <= sx && sx <= X + hw && Y - hh <= sy && sy <= Y + hh) {
					break ;
				}
			}
			if (i >= scopes.Length) {
				return ;
			}
			graph g = null ;
			if (graphs.ContainsKey (i) == false) {
				g = get_graph (i) ;
				graphs.Add (i,g) ;
			} else {
				g = (graph) graphs[i] ;
				g.Close () ;
				g = get_graph (i) ;
				graphs[i] = g ;
			}
			g.Show () ;
			g.Focus () ;
			g.draw_graph (false,-1,false) ;
		}
		/// <summary>
		/// Each new graph is owned by this window.
		/// </summary>
		private graph get_graph (int i) {
			graph data = new graph (pForm,i) ;
			data.Owner = this ;
			return (data) ;
		}

		private void analysis_Load(object sender, System.EventArgs e)
		{
			// Captured after change_the_world has run in the constructor, so it holds the
			// translated title.
			thistext = this.Text ;
		}
	}
	/// <summary>
	/// One measuring region. no is its grid cell index, center its template position, and focus the
	/// vertex for each of the nine thresholds, which stays MaxValue until a fit sets it.
	/// </summary>
	public class sampleScope 
	{
		public int no ;
		public Point center ;
		public double[] focus ;
		public sampleScope (int no,Point center) 
		{
			this.no = no ;
			this.center = center ;
			double maxvalue = double.MaxValue ;
			this.focus = new double[] {maxvalue,maxvalue,maxvalue,maxvalue,maxvalue,maxvalue,maxvalue,maxvalue,maxvalue} ;
		}
	}
	/// <summary>
	/// One measured image: its sequence number (also its key in images), its focuser position and
	/// its file path.
	/// </summary>
	public class sampleImage
	{
		public int no ;
		public double position ;
		public string path ;
		public sampleImage (int no,double position,string path) 
		{
			this.no = no ;
			this.position = position ;
			this.path = path ;
		}
	}
}
