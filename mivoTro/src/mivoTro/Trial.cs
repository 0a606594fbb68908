/*
 * Copies one rectangle of a source bitmap into its own 24-bit bitmap and derives measurements from
 * it. The constructor assigns `setting` before calling xcursor, because xcursor reads it. xcursor
 * sums the three channel bytes of each pixel. From those sums it builds nine thresholds (slice)
 * and pixel counts (Tfsize), copies the middle row and column into HP and VP, and, unless
 * only_sample is set, draws a stretched thumbnail with crosshair ticks into Tpbox. get_center uses
 * the same per-pixel sums to compute a weighted centroid of the pixels past a threshold and shifts
 * it back into source coordinates.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace mivoTro
{
    // ピンボケ画像を解析し、データを格納する。
    class Trial : IDisposable
    {
        /// <summary>
        /// Set once cleanup has run, so later Dispose calls do nothing.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// The PictureBox, the bitmap and the count arrays are released only when disposing is
        /// true; from the finalizer only the flag is set.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    if (Tpbox != null)
                    {
                        Tpbox.Dispose();
                    }
                    Tbitmap.Dispose();
                    this.dosuu = null;
                    this.maxmin = null;
                }
                this.disposed = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Cleanup already ran here, so the finalizer call is skipped.
            GC.SuppressFinalize(this);
        }

        ~Trial()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Copy of Tarea in 24-bit RGB; xcursor and get_center read it through LockBits and step
        /// three bytes per pixel.
        /// </summary>
        internal Bitmap Tbitmap;
        /// <summary>
        /// Created only when only_sample is false; xcursor sets its Image to the thumbnail with
        /// crosshair ticks.
        /// </summary>
        internal PictureBox Tpbox;
        /// <summary>
        /// Pixel counts for each of the nine slice levels, replaced by xcursor; in sample-only mode
        /// it stays zero-filled.
        /// </summary>
        internal int[] Tfsize = new int[9];
        internal double Tposition;
        internal string Tpath = "";
        internal DateTime Tcreationtime = DateTime.MinValue;
        internal string comment = "?";

        internal int order = -1;
        /// <summary>
        /// Middle row of Tbitmap, one entry per column holding that pixel's three bytes in memory
        /// order.
        /// </summary>
        internal byte[,] HP;
        /// <summary>
        /// Middle column of Tbitmap, one entry per row, laid out like HP.
        /// </summary>
        internal byte[,] VP;
        /// <summary>
        /// Nine thresholds in summed-channel units, so each lies between 0 and 765.
        /// </summary>
        internal int[] slice = new int[9];
        internal int[] dosuu = new int[0];
        /// <summary>
        /// The rectangle in the source image; get_center adds its Left and Top so results are in
        /// source coordinates.
        /// </summary>
        internal Rectangle Tarea;
        internal int[] maxmin = new int[4];
        /// <summary>
        /// Set when the date read for the file is less than 30 seconds before construction.
        /// </summary>
        internal bool maybeAUTO = false;
        internal PCsettings setting;
        internal int slice_level;
        /// <summary>
        /// When true, no PictureBox is made, no slice counts or thumbnail are computed and the
        /// path's date is not read.
        /// </summary>
        private bool only_sample;

        /// <summary>
        /// Tpbox must exist and setting must be assigned before xcursor runs, since xcursor reads
        /// setting.darkpoint and setting.scopecolor and draws into Tpbox.
        /// </summary>
        internal Trial(Bitmap bitmap, Rectangle area, System.Drawing.Size size, string path, PCsettings setting, bool only_sample)
        {
            this.only_sample = only_sample;
            // The bitmap has exactly the area's size, so pixel (x, y) here is (area.Left + x,
            // area.Top + y) in the source.
            this.Tbitmap = new Bitmap(
                            area.Width,
                            area.Height,
                            PixelFormat.Format24bppRgb
                            );		// ビットマップ作成
            Graphics g = Graphics.FromImage(Tbitmap);
            g.PixelOffsetMode = PixelOffsetMode.Half;
            // Nearest-neighbour sampling takes source pixel values without blending neighbours.
            g.InterpolationMode = InterpolationMode.NearestNeighbor;	// 高速モードに
            g.DrawImage(
                bitmap,
                new Rectangle(0, 0, area.Width, area.Height),
                area,
                GraphicsUnit.Pixel
                );
            Tarea = area;

            g.Dispose();

            if (!only_sample)
            {
                this.Tpbox = new PictureBox();
                this.Tpbox.Size = size;
                this.Tpbox.SizeMode = PictureBoxSizeMode.StretchImage;
                this.Tpbox.Name = "PBOX " + path;
            }
            this.setting = setting;
            this.xcursor();

            // Otherwise Tpath stays empty and Tcreationtime stays DateTime.MinValue.
            if (!only_sample && path != "")	// フロート系は除く
            {
                this.Tpath = path;
                this.Tcreationtime = PositionIndex.get_File_date(path, ref comment, Dai1math.xml_path());
                DateTime now = DateTime.Now;
                // A file dated 12 seconds ago gives dif 12 and sets maybeAUTO; one dated a minute
                // ago gives 60 and does not.
                double dif = (now - this.Tcreationtime).TotalSeconds;
                if (dif < 30)
                {
                    maybeAUTO = true;
                }
            }
        }

        /// <summary>
        /// Reads the bitmap once to fill slice, Tfsize, HP and VP. It then builds the thumbnail
        /// when not sample-only. Each call allocates HP and VP anew and recomputes all of these.
        /// </summary>
        internal unsafe void xcursor()
        {
            // カーソル用ビットマップ
            if (Tbitmap == null)
            {
                return;
            }
            HP = new byte[Tbitmap.Width, 3];
            VP = new byte[Tbitmap.Height, 3];
            BitmapData bmd = null;
            try
            {
                bmd = Tbitmap.LockBits(
                    new Rectangle(0, 0, Tbitmap.Width, Tbitmap.Height),
                    ImageLockMode.ReadOnly,
                    PixelFormat.Format24bppRgb);
                // Rows are addressed through Stride because a row can be padded past Width*3
                // bytes.
                byte* pt = (byte*)(void*)bmd.Scan0;
                int[] fsize = new int[9];
                int ti;
                int max = int.MinValue;
                int min = int.MaxValue;
                // Holds each pixel's channel sum in row-major order, at index Width*i+j.
                int[] list = new int[bmd.Height*bmd.Width];
                if (!only_sample)
                {
                    for (int i = 0; i < bmd.Height; i++)
                    {
                        for (int j = 0; j < bmd.Width; j++)
                        {
                            int Idx = bmd.Stride * i + 3 * j;
                            // The sum of three bytes ranges from 0 to 765.
                            int tmp = pt[Idx] + pt[Idx + 1] + pt[Idx + 2]; // 階調を足しこんで、面積を広くする
                            if (max < tmp)
                            {
                                max = tmp;
                            }
                            if (min > tmp)
                            {
                                min = tmp;
                            }
                            list[bmd.Width * i + j] = tmp;
                        }
                    }
                    // Dark mode counts pixels at or below each slice, going from 90% of the range
                    // down to 10%. For min 0 and max 765, slice[0] is 90*765/100 = 688 and
                    // slice[8] is 76, so the counts shrink as k grows.
                    if (this.setting.darkpoint)
                    {   // 暗点指向
                        for (int k = 0; k < 9; k++)
                        {
                            slice[k] = (100 - 10 * (k + 1)) * (max - min) / 100 + min;	// 10% カット---20%カット
                            for (int i = 0; i < list.Length; i++)
                            {
                                if (list[i] <= slice[k])
                                {
                                    fsize[k]++;
                                }
                            }
                        }
                    }
                    else
                    {	// 明点指向
                        // Bright mode counts pixels at or above slices rising from 10% to 90%.
                        // With min 0 and max 765, slice[0] is 76 and slice[8] is 688, so again the
                        // counts shrink with k.
                        for (int k = 0; k < 9; k++)
                        {
                            slice[k] = (10 * (k + 1)) * (max - min) / 100 + min;	// 10% カット---20%カット
                            for (int i = 0; i < list.Length; i++)
                            {
                                if (list[i] >= slice[k])
                                {
                                    fsize[k]++;
                                }
                            }
                        }
                    }
                    list = null;
                    // The field is replaced by the local array, not filled in place.
                    Tfsize = fsize;
                }
                int Idx2;
                // The row is Height/2 with integer division; for a height of 10 that is row 5.
                for (int i = 0; i < bmd.Width; i++)
                {
                    Idx2 = bmd.Stride * (Tbitmap.Height / 2) + i * 3;
                    this.HP[i, 0] = pt[Idx2];
                    this.HP[i, 1] = pt[Idx2 + 1];
                    this.HP[i, 2] = pt[Idx2 + 2];
                }
                // The column is Width/2; for a width of 10 that is column 5.
                for (int i = 0; i < bmd.Height; i++)
                {
                    Idx2 = bmd.Stride * i + Tbitmap.Width / 2 * 3;
                    this.VP[i, 0] = pt[Idx2];
                    this.VP[i, 1] = pt[Idx2 + 1];
                    this.VP[i, 2] = pt[Idx2 + 2];
                }
            }
            catch (Exception s)
            {
                // The error is shown in a message box and not rethrown, so the constructor
                // continues.
                MessageBox.Show(s.ToString());
            }
            finally
            {
                Tbitmap.UnlockBits(bmd);
                bmd = null;
            }
            if (!only_sample)
            {
                // The thumbnail matches the PictureBox client area, and the whole bitmap is
                // stretched into it.
                System.Drawing.Size sz = this.Tpbox.ClientSize;
                // カーソル用ビットマップ
                Bitmap b2 = new Bitmap(sz.Width,
                    this.Tpbox.ClientSize.Height);
                Graphics g2 = Graphics.FromImage(b2);
                g2.PixelOffsetMode = PixelOffsetMode.Half;	// 半分ピクセル分下駄をはかせる（縮小時に明るくなる問題を解消）
                g2.InterpolationMode = InterpolationMode.NearestNeighbor;	// 高速モードに
                g2.DrawImage(
                    Tbitmap,
                    new Rectangle(0, 0, b2.Width, b2.Height),
                    new Rectangle(0, 0, Tbitmap.Width, Tbitmap.Height),
                    GraphicsUnit.Pixel
                    );
                // For a 200×100 thumbnail, ticks are 50 pixels long horizontally and 25
                // vertically.
                int width = b2.Width / 4;
                int height = b2.Height / 4;
                // The pen colour comes from setting.scopecolor through get_defcolor.
                System.Drawing.Pen aPen = new System.Drawing.Pen(this.get_defcolor(), 1.0F);

                // Four ticks run inward from the edges, one pixel below or right of the centre
                // line, leaving the middle clear. In the 200×100 case they are x 0–50 and 150–200
                // at y 51, and y 0–25 and 75–100 at x 101.
                g2.DrawLine(aPen, 0, b2.Height / 2 + 1, width, b2.Height / 2 + 1);
                g2.DrawLine(aPen, b2.Width - width, b2.Height / 2 + 1, b2.Width, b2.Height / 2 + 1);
                g2.DrawLine(aPen, b2.Width / 2 + 1, 0, b2.Width / 2 + 1, height);
                g2.DrawLine(aPen, b2.Width / 2 + 1, b2.Height - height, b2.Width / 2 + 1, b2.Height);
                g2.Dispose();
                aPen.Dispose();
                this.Tpbox.Image = b2;
            }
        }
        /// <summary>
        /// Builds an opaque colour from the first three entries of setting.scopecolor as red, green
        /// and blue.
        /// </summary>
        private System.Drawing.Color get_defcolor()
        {
            return System.Drawing.Color.FromArgb(this.setting.scopecolor[0], this.setting.scopecolor[1], this.setting.scopecolor[2]);
        }
        /// <summary>
        /// Weights each pixel past the threshold, optionally by a Gaussian around the brightest or
        /// darkest spot, and scales every weight by sensitization. Returns the weighted mean
        /// position in source coordinates, or the centre of the area if no weight accumulates.
        /// </summary>
        internal unsafe System.Drawing.Point get_center(bool usebrightest, int sensitization)
        {
            if (Tbitmap == null)
            {
                // This point is returned as is, without adding the Tarea offset.
                return new System.Drawing.Point(0, 0);
            }
            // ここから処理開始
            BitmapData bmd = Tbitmap.LockBits(
                new Rectangle(0, 0, Tbitmap.Width, Tbitmap.Height),
                ImageLockMode.ReadOnly,
                PixelFormat.Format24bppRgb
                ); // 必要な部分をロック
            int bppbyte = 3;  // PixelForamtが24（8.8.8）であるので。
            // Starting value is the bitmap centre, which is kept when no pixel gets weight.
            double TslitX = bmd.Width / 2.0;
            double TslitY = bmd.Height / 2.0;
            int i, j, Idx, val;

            Point brightest = new Point(0, 0);	// 輝点位置
            Point darkest = new Point(0, 0);	// 暗点位置
            double bcriteria = 0;	// 明点基準値
            double s = 0;	// 全輝度
            double bccriteria = 0;	// 明点重心基準値

            double centerX = 0;	// センターX	
            double centerY = 0;	// センターY
            int maxX = int.MinValue;
            int minX = int.MaxValue;
            // Per-pixel channel sums, built the same way as in xcursor.
            int[] list = new int[bmd.Width * bmd.Height];
            try
            {
                byte* pt = (byte*)(void*)bmd.Scan0;
                for (i = 0; i < bmd.Height; i++)
                {
                    for (j = 0; j < bmd.Width; j++)
                    {
                        Idx = bmd.Stride * i + bppbyte * j;
                        val = pt[Idx] + pt[Idx + 1] + pt[Idx + 2];	// 階調を足しこんで、面積を広くする
                        if (val > maxX)
                        {
                            maxX = val;
                        }
                        if (val < minX)
                        {
                            minX = val;
                        }
                        list[bmd.Width * i + j] = val;
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
            // The threshold is the range times the level plus min; for example, min 30, max 630
            // and a level of 0.5 give 330.
            if (this.setting.darkpoint)
            {
                bcriteria = (maxX - minX) * this.setting.darklevel + minX;
            }
            else
            {
                bcriteria = (maxX - minX) * this.setting.brightlevel + minX;
            }

            // Finds the pixels whose 3×3 neighbourhood sums are largest and smallest.
            if (usebrightest)
            {
                // まずは輝点または暗点位置と重心基準値を求める
                maxX = int.MinValue;
                minX = int.MaxValue;
                for (i = 0; i < bmd.Height; i++)
                {
                    for (j = 0; j < bmd.Width; j++)
                    {
                        // At an edge the neighbour index clamps to the pixel itself, so edge rows
                        // or columns are counted twice instead of being read outside list.
                        int x1 = (j == 0) ? j : j - 1;
                        int x2 = (j == (bmd.Width - 1)) ? j : j + 1;
                        int y1 = (i == 0) ? i : i - 1;
                        int y2 = (i == (bmd.Height - 1)) ? i : i + 1;
                        Idx = list[bmd.Width * y1 + x1] +
                            list[bmd.Width * i + x1] +
                            list[bmd.Width * y2 + x1] +
                            list[bmd.Width * y1 + j] +
                            list[bmd.Width * i + j] +
                            list[bmd.Width * y2 + j] +
                            list[bmd.Width * y1 + x2] +
                            list[bmd.Width * i + x2] +
                            list[bmd.Width * y2 + x2];
                        // Strict comparisons keep the first position in row-major order when sums
                        // tie.
                        if (Idx > maxX)
                        {
                            maxX = Idx;
                            brightest.X = j;
                            brightest.Y = i;
                        }
                        if (Idx < minX)
                        {
                            minX = Idx;
                            darkest.X = j;
                            darkest.Y = i;
                        }
                    }
                }
            }
            // 処理切り替え用閾値
            // 画像初期化
            bccriteria = 0;

            //計算機用配列を宣言する。
            centerX = 0;	// センターX	
            centerY = 0;	// センターY
            // With usebrightest false, both points stay (0,0), but Point0 is then never used.
            Point Point0 = (this.setting.darkpoint) ? darkest : brightest;
            // Width 200 and radius 10 give 20, so 400 is passed as the third argument to
            // Dai1math.Gaussian.
            double maximum = bmd.Width * this.setting.radius / 100.0;
            double blurradius = maximum * maximum;
            for (i = 0; i < bmd.Height; i++)
            {
                for (j = 0; j < bmd.Width; j++)
                {
                    double P_i = 0;
                    Idx = list[bmd.Width * i + j];
                    if (this.setting.darkpoint)
                    {
                        if (Idx < bcriteria)
                        {
                            // Darker pixels weigh more; a sum of 100 with sensitization 2 gives
                            // (765−100)·2 = 1330.
                            P_i = (double)(255 + 255 + 255 - Idx) * sensitization;
                        }
                    }
                    else if (Idx > bcriteria)
                    {
                        // A sum of 400 with sensitization 2 gives weight 800.
                        P_i = (double)Idx * sensitization;
                    }

                    // Pixels equal to the threshold or on the wrong side keep weight 0 and are
                    // skipped.
                    if (P_i > 0)
                    {
                        if (usebrightest)
                        {
                            P_i = P_i * Dai1math.Gaussian(Point0, new System.Drawing.Point(j, i), blurradius);
                        }
                        bccriteria = bccriteria + P_i;
                        centerX = P_i * j + centerX;
                        centerY = P_i * i + centerY;
                    }
                }
            }
            list = null;
            // With no weighted pixel, or a total that is not positive (as with zero
            // sensitization), the centre set at the start stays.
            if (bccriteria > 0)
            {
                TslitX = centerX / bccriteria;
                TslitY = centerY / bccriteria;
            }
            Tbitmap.UnlockBits(bmd);
            bmd = null;

            // Shifts into source coordinates; the int cast truncates, so 12.7 becomes 12.
            TslitX += this.Tarea.Left;
            TslitY += this.Tarea.Top;
            return new System.Drawing.Point((int)TslitX, (int)TslitY);
        }
    }
}
