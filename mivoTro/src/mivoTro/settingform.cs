/*
 * A settings dialog that edits the owning Focuser's current parameter set, covering evaluation
 * level, wait times, focus direction, FITS level trims, frame colours, image folder and capture
 * add-in. The constructor takes the settings object and translates the UI text. Load fills the
 * controls from the settings, lists add-in DLLs and disables the controller window. The OK button
 * writes the controls back, unless a running capture or release thread would be affected. Closing
 * re-enables the controller, and the setup button loads the chosen add-in into a private helper
 * just long enough to run its setup.
 */
namespace mivoTro
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;

    public class settingform : Form
    {
        private CheckBox approach;
        private CheckBox autolevel;
        private ComboBox Addins;
        private Button button1;
        private Button button2;
        private Button button3;
        private Button button4;
        private Button button5;
        private Button setupbtn;
        private ColorDialog colorpicker;
        private Label Colorsample;
        private Label Colorsample2;
        private Container components = null;
        private NumericUpDown expiration;
        /// <summary>
        /// Add-in folder, set in Load and joined with the selected file name by setupbtn_Click.
        /// </summary>
        private string path = "";
        private FolderBrowserDialog folderpicker;
        private GroupBox groupBox1;
        private CheckBox use_existent;
        private NumericUpDown FITS_bright_trim;
        private NumericUpDown FITS_dark_trim;
        private Label label1;
        private Label label12;
        private Label label13;
        private Label label14;
        private Label label15;
        private Label label16;
        private Label label17;
        private Label label18;
        private Label label2;
        private Label label20;
        private Label label5;
        private Label label6;
        private Label label7;
        private Label label8;
        private Label label9;
        /// <summary>
        /// Add-in helper used only by the setup button; it is disposed after every setup call and
        /// is never handed to the controller.
        /// </summary>
        private actualrelease aREL;
        private PCsettings PCset;
        private Focuser pForm;
        private ComboBox slicelevel;
        private NumericUpDown waitting_time;
        private TextBox target_folder;

        public settingform(Focuser F)
        {
            // Controls must exist before change_the_world translates their text.
            this.InitializeComponent();
            this.pForm = F;
            this.PCset = this.pForm.PCset.current;
            this.aREL = new actualrelease(mivoTro.Name.foldername(), false);
            this.change_the_world();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // True while the controller's release thread is running.
            bool flag = ((this.pForm.ctrl != null) && (this.pForm.ctrl.release_thread != null)) && this.pForm.ctrl.release_thread.IsAlive;
            // Capture settings (level, trims, auto level) are locked while capture_start is set,
            // and wait time and add-in are locked while the release thread runs. Colours, folder,
            // approach, use_existent and expiration can always be changed.
            if ((this.pForm.capture_start && ((((this.slicelevel.SelectedIndex != this.PCset.slicelevel) || (this.FITS_dark_trim.Value != (decimal) this.PCset.FITS_dark_trim)) || (this.FITS_bright_trim.Value != (decimal) this.PCset.FITS_bright_trim)) || (this.autolevel.Checked != this.PCset.autolevel))) || (flag && ((this.waitting_time.Value != this.PCset.waitting_time) || ((string) this.Addins.SelectedItem != this.PCset.releaseAddin))))
            {
                MessageBox.Show(this.pForm.LC.get_massage("現在使用中のため変更は出来ません。"), base.Text);
            }
            else
            {
                // Changing the add-in drops the controller's loaded add-in, so it does not keep
                // the old one.
                if (this.PCset.releaseAddin != (string) this.Addins.SelectedItem)
                {
                    this.dispose_REL();
                }
                this.PCset.slicelevel = this.slicelevel.SelectedIndex;
                this.PCset.waitting_time = (int) this.waitting_time.Value;
                this.PCset.approach = this.approach.Checked;
                this.PCset.releaseAddin = (string) this.Addins.SelectedItem;
                this.PCset.FITS_dark_trim = (double) this.FITS_dark_trim.Value;
                this.PCset.FITS_bright_trim = (double) this.FITS_bright_trim.Value;
                this.PCset.use_existent = this.use_existent.Checked;
                this.PCset.autolevel = this.autolevel.Checked;
                // Colours are stored as three separate channel values in R, G, B order.
                this.PCset.scopecolor[0] = this.Colorsample.BackColor.R;
                this.PCset.scopecolor[1] = this.Colorsample.BackColor.G;
                this.PCset.scopecolor[2] = this.Colorsample.BackColor.B;
                this.PCset.autocolor[0] = this.Colorsample2.BackColor.R;
                this.PCset.autocolor[1] = this.Colorsample2.BackColor.G;
                this.PCset.autocolor[2] = this.Colorsample2.BackColor.B;
                this.PCset.target_folder = this.target_folder.Text;
                this.PCset.expiration = (int) this.expiration.Value;
                // Control values reach the settings only here; Cancel closes without this
                // write-back.
                this.pForm.PCset.current = this.PCset;
                base.Close();
            }
        }

        private void button2_Click(object sender, EventArgs e)
        {
            base.Close();
        }

        /// <summary>
        /// The colour dialog is shared with button5, so it opens on whichever colour was picked
        /// last.
        /// </summary>
        private void button3_Click(object sender, EventArgs e)
        {
            if (this.colorpicker.ShowDialog() == DialogResult.OK)
            {
                this.Colorsample.BackColor = this.colorpicker.Color;
            }
        }

        private void button4_Click(object sender, EventArgs e)
        {
            this.folderpicker.Description = "画像フォルダー";
            this.folderpicker.ShowNewFolderButton = false;
            // An empty box leaves the dialog's own starting folder.
            if (this.target_folder.Text != "")
            {
                this.folderpicker.SelectedPath = this.target_folder.Text;
            }
            if (this.folderpicker.ShowDialog() == DialogResult.OK)
            {
                this.target_folder.Text = this.folderpicker.SelectedPath;
            }
        }

        private void button5_Click(object sender, EventArgs e)
        {
            if (this.colorpicker.ShowDialog() == DialogResult.OK)
            {
                this.Colorsample2.BackColor = this.colorpicker.Color;
            }
        }

        /// <summary>
        /// The title and every control text pass through the Focuser's LC translator.
        /// </summary>
        private void change_the_world()
        {
            this.Text = this.pForm.LC.get_massage(this.Text);
            this.pForm.LC.convert(this.Controls, null);
        }

        /// <summary>
        /// Does nothing when there is no controller or it holds no add-in.
        /// </summary>
        private void dispose_REL()
        {
            if ((this.pForm.ctrl != null) && (this.pForm.ctrl.aREL != null))
            {
                this.pForm.ctrl.aREL.dispose();
                this.pForm.ctrl.aREL = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. The decimal(int[]) values are {low, mid, high, flags}, where flags
        /// 0x10000 means one decimal place and 0x40000 means four. So the FITS trims step by 0.0001
        /// with a maximum of 0.5, and their defaults are bright 0.0001 and dark 0.2. waitting_time
        /// allows at most 10 with a default of 2, and expiration needs at least 1 with a default of
        /// 30.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager manager = new ComponentResourceManager(typeof(settingform));
            this.label1 = new Label();
            this.label2 = new Label();
            this.label5 = new Label();
            this.label6 = new Label();
            this.waitting_time = new NumericUpDown();
            this.button1 = new Button();
            this.button2 = new Button();
            this.approach = new CheckBox();
            this.label7 = new Label();
            this.label8 = new Label();
            this.setupbtn = new Button();
            this.slicelevel = new ComboBox();
            this.label12 = new Label();
            this.FITS_bright_trim = new NumericUpDown();
            this.label13 = new Label();
            this.label14 = new Label();
            this.label15 = new Label();
            this.FITS_dark_trim = new NumericUpDown();
            this.groupBox1 = new GroupBox();
            this.use_existent = new CheckBox();
            this.autolevel = new CheckBox();
            this.Addins = new ComboBox();
            this.colorpicker = new ColorDialog();
            this.label9 = new Label();
            this.Colorsample = new Label();
            this.button3 = new Button();
            this.button5 = new Button();
            this.Colorsample2 = new Label();
            this.label20 = new Label();
            this.label17 = new Label();
            this.label18 = new Label();
            this.expiration = new NumericUpDown();
            this.target_folder = new TextBox();
            this.button4 = new Button();
            this.label16 = new Label();
            this.folderpicker = new FolderBrowserDialog();
            ((ISupportInitialize) this.waitting_time).BeginInit();
            ((ISupportInitialize) this.FITS_bright_trim).BeginInit();
            ((ISupportInitialize) this.FITS_dark_trim).BeginInit();
            this.groupBox1.SuspendLayout();
            ((ISupportInitialize) this.expiration).BeginInit();
            base.SuspendLayout();
            this.label1.AutoSize = true;
            this.label1.BackColor = Color.Transparent;
            this.label1.Font = new Font("MS UI Gothic", 9.75f, FontStyle.Bold, GraphicsUnit.Point, 0x80);
            this.label1.Location = new Point(12, 38);
            this.label1.Name = "label1";
            this.label1.Size = new Size(98, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "既定評価レベル";
            this.label1.TextAlign = ContentAlignment.MiddleLeft;
            this.label2.AutoSize = true;
            this.label2.BackColor = Color.Transparent;
            this.label2.Location = new Point(234, 39);
            this.label2.Name = "label2";
            this.label2.Size = new Size(132, 12);
            this.label2.TabIndex = 2;
            this.label2.Text = "Max90 Min10（非自動時）";
            this.label5.AutoSize = true;
            this.label5.BackColor = Color.Transparent;
            this.label5.Location = new Point(207, 65);
            this.label5.Name = "label5";
            this.label5.Size = new Size(120, 12);
            this.label5.TabIndex = 8;
            this.label5.Text = "秒   移動後の待ち時間";
            this.label6.AutoSize = true;
            this.label6.BackColor = Color.Transparent;
            this.label6.Font = new Font("MS UI Gothic", 9.75f, FontStyle.Bold, GraphicsUnit.Point, 0x80);
            this.label6.Location = new Point(12, 64);
            this.label6.Name = "label6";
            this.label6.Size = new Size(88, 13);
            this.label6.TabIndex = 7;
            this.label6.Text = "静振待ち時間";
            this.label6.TextAlign = ContentAlignment.MiddleLeft;
            this.waitting_time.AutoSize = true;
            this.waitting_time.BackColor = Color.Silver;
            this.waitting_time.Font = new Font("MS UI Gothic", 9.75f, FontStyle.Bold, GraphicsUnit.Point, 0x80);
            this.waitting_time.ForeColor = Color.Black;
            this.waitting_time.Location = new Point(159, 62);
            NumericUpDown downd = this.waitting_time;
            int[] bits = new int[4];
            bits[0] = 10;
            downd.Maximum = new decimal(bits);
            this.waitting_time.Name = "waitting_time";
            this.waitting_time.Size = new Size(48, 20);
            this.waitting_time.TabIndex = 6;
            this.waitting_time.TabStop = false;
            this.waitting_time.TextAlign = HorizontalAlignment.Right;
            NumericUpDown up2 = this.waitting_time;
            int[] numArray2 = new int[4];
            numArray2[0] = 2;
            up2.Value = new decimal(numArray2);
            this.waitting_time.KeyDown += this.numericUpDown_KeyDown;
            this.button1.AutoSize = true;
            this.button1.BackColor = Color.Silver;
            this.button1.FlatStyle = FlatStyle.Popup;
            this.button1.Font = new Font("MS UI Gothic", 9f, FontStyle.Bold, GraphicsUnit.Point, 0x80);
            this.button1.ForeColor = Color.Black;
            this.button1.Location = new Point(69, 364);
            this.button1.Name = "button1";
            this.button1.Size = new Size(90, 30);
            this.button1.TabIndex = 9;
            this.button1.Text = "設定";
            this.button1.UseVisualStyleBackColor = false;
            this.button1.Click += this.button1_Click;
            this.button2.AutoSize = true;
            this.button2.BackColor = Color.Silver;
            this.button2.FlatStyle = FlatStyle.Popup;
            this.button2.Font = new Font("MS UI Gothic", 9f, FontStyle.Bold, GraphicsUnit.Point, 0x80);
            this.button2.ForeColor = Color.Black;
            this.button2.Location = new Point(218, 364);
            this.button2.Name = "button2";
            this.button2.Size = new Size(90, 30);
            this.button2.TabIndex = 10;
            this.button2.Text = "中止";
            this.button2.UseVisualStyleBackColor = false;
            this.button2.Click += this.button2_Click;
            this.approach.BackColor = Color.Transparent;
            this.approach.CheckAlign = ContentAlignment.MiddleRight;
            this.approach.Font = new Font("MS UI Gothic", 9f, FontStyle.Bold, GraphicsUnit.Point, 0x80);
            this.approach.ForeColor = Color.Silver;
            this.approach.Location = new Point(12, 90);
            this.approach.Name = "approach";
            this.approach.Size = new Size(180, 16);
            this.approach.TabIndex = 11;
            this.approach.TabStop = false;
            this.approach.Text = "焦点移動方向";
            this.approach.UseVisualStyleBackColor = false;
            this.label7.AutoSize = true;
            this.label7.BackColor = Color.Transparent;
            this.label7.Location = new Point(234, 90);
            this.label7.Name = "label7";
            this.label7.Size = new Size(110, 12);
            this.label7.TabIndex = 12;
            this.label7.Text = "マイナス方向へステップ";
            this.label8.AutoSize = true;
            this.label8.BackColor = Color.Transparent;
            this.label8.Font = new Font("MS UI Gothic", 9.75f, FontStyle.Bold, GraphicsUnit.Point, 0x80);
            this.label8.Location = new Point(12, 327);
            this.label8.Name = "label8";
            this.label8.Size = new Size(77, 13);
            this.label8.TabIndex = 13;
            this.label8.Text = "撮影アドイン";
            this.label8.TextAlign = ContentAlignment.MiddleLeft;
            this.setupbtn.AutoSize = true;
            this.setupbtn.BackColor = Color.Silver;
            this.setupbtn.FlatStyle = FlatStyle.Popup;
            this.setupbtn.Font = new Font("MS UI Gothic", 9f, FontStyle.Bold, GraphicsUnit.Point, 0x80);
            this.setupbtn.ForeColor = Color.Black;
            this.setupbtn.Location = new Point(307, 323);
            this.setupbtn.Name = "setupbtn";
            this.setupbtn.Size = new Size(59, 22);
            this.setupbtn.TabIndex = 15;
            this.setupbtn.TabStop = false;
            this.setupbtn.Text = "setup";
            this.setupbtn.UseVisualStyleBackColor = false;
            this.setupbtn.Click += this.setupbtn_Click;
            this.slicelevel.BackColor = Color.Silver;
            this.slicelevel.FlatStyle = FlatStyle.Popup;
            this.slicelevel.Font = new Font("MS UI Gothic", 9f, FontStyle.Bold, GraphicsUnit.Point, 0x80);
            this.slicelevel.ForeColor = Color.Black;
            this.slicelevel.FormattingEnabled = true;
            this.slicelevel.Location = new Point(159, 36);
            this.slicelevel.Name = "slicelevel";
            this.slicelevel.Size = new Size(48, 20);
            this.slicelevel.TabIndex = 0x17;
            this.slicelevel.TabStop = false;
            this.label12.AutoSize = true;
            this.label12.Font = new Font("MS UI Gothic", 9.75f, FontStyle.Bold, GraphicsUnit.Point, 0x80);
            this.label12.Location = new Point(11, 19);
            this.label12.Name = "label12";
            this.label12.Size = new Size(94, 13);
            this.label12.TabIndex = 0x19;
            this.label12.Text = "ハイライトレベル";
            this.label12.TextAlign = ContentAlignment.MiddleLeft;
            this.FITS_bright_trim.AutoSize = true;
            this.FITS_bright_trim.BackColor = Color.Silver;
            this.FITS_bright_trim.DecimalPlaces = 4;
            this.FITS_bright_trim.Font = new Font("MS UI Gothic", 9.75f, FontStyle.Bold, GraphicsUnit.Point, 0x80);
            this.FITS_bright_trim.ForeColor = Color.Black;
            NumericUpDown up3 = this.FITS_bright_trim;
            int[] numArray3 = new int[4];
            numArray3[0] = 1;
            numArray3[3] = 0x40000;
            up3.Increment = new decimal(numArray3);
            this.FITS_bright_trim.Location = new Point(138, 17);
            NumericUpDown downd2 = this.FITS_bright_trim;
            int[] numArray4 = new int[4];
            numArray4[0] = 5;
            numArray4[3] = 0x10000;
            downd2.Maximum = new decimal(numArray4);
            this.FITS_bright_trim.Name = "FITS_bright_trim";
            this.FITS_bright_trim.Size = new Size(67, 20);
            this.FITS_bright_trim.TabIndex = 0x18;
            this.FITS_bright_trim.TabStop = false;
            this.FITS_bright_trim.TextAlign = HorizontalAlignment.Right;
            NumericUpDown up5 = this.FITS_bright_trim;
            int[] numArray5 = new int[4];
            numArray5[0] = 1;
            numArray5[3] = 0x40000;
            up5.Value = new decimal(numArray5);
            this.FITS_bright_trim.KeyDown += this.numericUpDown_KeyDown;
            this.label13.AutoEllipsis = true;
            this.label13.Font = new Font("MS UI Gothic", 9f, FontStyle.Regular, GraphicsUnit.Point, 0x80);
            this.label13.Location = new Point(211, 20);
            this.label13.Name = "label13";
            this.label13.Size = new Size(154, 17);
            this.label13.TabIndex = 0x1a;
            this.label13.Text = "最大輝度からの累積頻度";
            this.label14.AutoEllipsis = true;
            this.label14.Font = new Font("MS UI Gothic", 9f, FontStyle.Regular, GraphicsUnit.Point, 0x80);
            this.label14.Location = new Point(211, 40);
            this.label14.Name = "label14";
            this.label14.Size = new Size(154, 17);
            this.label14.TabIndex = 0x1d;
            this.label14.Text = "最小輝度からの累積頻度";
            this.label15.AutoSize = true;
            this.label15.Font = new Font("MS UI Gothic", 9.75f, FontStyle.Bold, GraphicsUnit.Point, 0x80);
            this.label15.Location = new Point(11, 39);
            this.label15.Name = "label15";
            this.label15.Size = new Size(74, 13);
            this.label15.TabIndex = 0x1c;
            this.label15.Text = "ダークレベル";
            this.label15.TextAlign = ContentAlignment.MiddleLeft;
            this.FITS_dark_trim.AutoSize = true;
            this.FITS_dark_trim.BackColor = Color.Silver;
            this.FITS_dark_trim.DecimalPlaces = 4;
            this.FITS_dark_trim.Font = new Font("MS UI Gothic", 9.75f, FontStyle.Bold, GraphicsUnit.Point, 0x80);
            this.FITS_dark_trim.ForeColor = Color.Black;
            NumericUpDown up6 = this.FITS_dark_trim;
            int[] numArray6 = new int[4];
            numArray6[0] = 1;
            numArray6[3] = 0x40000;
            up6.Increment = new decimal(numArray6);
            this.FITS_dark_trim.Location = new Point(138, 37);
            NumericUpDown downd3 = this.FITS_dark_trim;
            int[] numArray7 = new int[4];
            numArray7[0] = 5;
            numArray7[3] = 0x10000;
            downd3.Maximum = new decimal(numArray7);
            this.FITS_dark_trim.Name = "FITS_dark_trim";
            this.FITS_dark_trim.Size = new Size(67, 20);
            this.FITS_dark_trim.TabIndex = 0x1b;
            this.FITS_dark_trim.TabStop = false;
            this.FITS_dark_trim.TextAlign = HorizontalAlignment.Right;
            NumericUpDown up8 = this.FITS_dark_trim;
            int[] numArray8 = new int[4];
            numArray8[0] = 2;
            numArray8[3] = 0x10000;
            up8.Value = new decimal(numArray8);
            this.FITS_dark_trim.KeyDown += this.numericUpDown_KeyDown;
            this.groupBox1.BackColor = Color.Transparent;
            this.groupBox1.Controls.Add(this.use_existent);
            this.groupBox1.Controls.Add(this.label15);
            this.groupBox1.Controls.Add(this.label14);
            this.groupBox1.Controls.Add(this.FITS_bright_trim);
            this.groupBox1.Controls.Add(this.label12);
            this.groupBox1.Controls.Add(this.FITS_dark_trim);
            this.groupBox1.Controls.Add(this.label13);
            this.groupBox1.Font = new Font("MS UI Gothic", 9f, FontStyle.Bold, GraphicsUnit.Point, 0x80);
            this.groupBox1.ForeColor = Color.Silver;
            this.groupBox1.Location = new Point(5, 232);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(370, 85);
            this.groupBox1.TabIndex = 0x1e;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "FIT 現像特性";
            this.use_existent.BackColor = Color.Transparent;
            this.use_existent.CheckAlign = ContentAlignment.MiddleRight;
            this.use_existent.Font = new Font("MS UI Gothic", 9f, FontStyle.Bold, GraphicsUnit.Point, 0x80);
            this.use_existent.ForeColor = Color.Silver;
            this.use_existent.Location = new Point(11, 63);
            this.use_existent.Name = "use_existent";
            this.use_existent.Size = new Size(180, 16);
            this.use_existent.TabIndex = 0x1e;
            this.use_existent.TabStop = false;
            this.use_existent.Text = "FITファイルのレベルを使用";
            this.use_existent.UseVisualStyleBackColor = false;
            this.autolevel.BackColor = Color.Transparent;
            this.autolevel.CheckAlign = ContentAlignment.MiddleRight;
            this.autolevel.Font = new Font("MS UI Gothic", 9f, FontStyle.Bold, GraphicsUnit.Point, 0x80);
            this.autolevel.Location = new Point(12, 12);
            this.autolevel.Name = "autolevel";
            this.autolevel.Size = new Size(180, 16);
            this.autolevel.TabIndex = 0x1f;
            this.autolevel.TabStop = false;
            this.autolevel.Text = "評価レベル自動決定";
            this.autolevel.UseVisualStyleBackColor = false;
            this.Addins.BackColor = Color.Silver;
            this.Addins.FlatStyle = FlatStyle.Popup;
            this.Addins.ForeColor = Color.Black;
            this.Addins.FormattingEnabled = true;
            this.Addins.Location = new Point(125, 325);
            this.Addins.Name = "Addins";
            this.Addins.Size = new Size(166, 20);
            this.Addins.TabIndex = 0x20;
            this.colorpicker.AnyColor = true;
            this.colorpicker.Color = Color.Gold;
            this.colorpicker.ShowHelp = true;
            this.label9.AutoSize = true;
            this.label9.BackColor = Color.Transparent;
            this.label9.Font = new Font("MS UI Gothic", 9.75f, FontStyle.Bold, GraphicsUnit.Point, 0x80);
            this.label9.Location = new Point(13, 119);
            this.label9.Name = "label9";
            this.label9.Size = new Size(79, 13);
            this.label9.TabIndex = 0x21;
            this.label9.Text = "スコープ枠色";
            this.label9.TextAlign = ContentAlignment.MiddleLeft;
            this.Colorsample.BackColor = Color.Gold;
            this.Colorsample.BorderStyle = BorderStyle.Fixed3D;
            this.Colorsample.FlatStyle = FlatStyle.System;
            this.Colorsample.Location = new Point(159, 119);
            this.Colorsample.Name = "Colorsample";
            this.Colorsample.Size = new Size(48, 18);
            this.Colorsample.TabIndex = 0x22;
            this.button3.AutoSize = true;
            this.button3.BackColor = Color.Silver;
            this.button3.FlatStyle = FlatStyle.Popup;
            this.button3.Font = new Font("MS UI Gothic", 9f, FontStyle.Bold, GraphicsUnit.Point, 0x80);
            this.button3.ForeColor = Color.Black;
            this.button3.Location = new Point(307, 115);
            this.button3.Name = "button3";
            this.button3.Size = new Size(59, 22);
            this.button3.TabIndex = 35;
            this.button3.TabStop = false;
            this.button3.Text = "select";
            this.button3.UseVisualStyleBackColor = false;
            this.button3.Click += this.button3_Click;
            this.button5.AutoSize = true;
            this.button5.BackColor = Color.Silver;
            this.button5.FlatStyle = FlatStyle.Popup;
            this.button5.Font = new Font("MS UI Gothic", 9f, FontStyle.Bold, GraphicsUnit.Point, 0x80);
            this.button5.ForeColor = Color.Black;
            this.button5.Location = new Point(307, 144);
            this.button5.Name = "button5";
            this.button5.Size = new Size(59, 24);
            this.button5.TabIndex = 0x33;
            this.button5.Text = "select";
            this.button5.UseVisualStyleBackColor = false;
            this.button5.Click += this.button5_Click;
            this.Colorsample2.BackColor = Color.Gold;
            this.Colorsample2.BorderStyle = BorderStyle.FixedSingle;
            this.Colorsample2.Location = new Point(159, 148);
            this.Colorsample2.Name = "Colorsample2";
            this.Colorsample2.Size = new Size(48, 18);
            this.Colorsample2.TabIndex = 0x35;
            this.label20.AutoSize = true;
            this.label20.BackColor = Color.Transparent;
            this.label20.Font = new Font("MS UI Gothic", 9.75f, FontStyle.Bold, GraphicsUnit.Point, 0x80);
            this.label20.Location = new Point(13, 153);
            this.label20.Name = "label20";
            this.label20.Size = new Size(122, 13);
            this.label20.TabIndex = 0x34;
            this.label20.Text = "オートフオーカス枠色";
            this.label20.TextAlign = ContentAlignment.MiddleLeft;
            this.label17.AutoSize = true;
            this.label17.BackColor = Color.Transparent;
            this.label17.Location = new Point(210, 206);
            this.label17.Name = "label17";
            this.label17.Size = new Size(132, 12);
            this.label17.TabIndex = 50;
            this.label17.Text = "秒   最初の画像待ち時間";
            this.label18.AutoSize = true;
            this.label18.BackColor = Color.Transparent;
            this.label18.Font = new Font("MS UI Gothic", 9.75f, FontStyle.Bold, GraphicsUnit.Point, 0x80);
            this.label18.Location = new Point(13, 205);
            this.label18.Name = "label18";
            this.label18.Size = new Size(88, 13);
            this.label18.TabIndex = 0x31;
            this.label18.Text = "待ち時間上限";
            this.label18.TextAlign = ContentAlignment.MiddleLeft;
            this.expiration.AutoSize = true;
            this.expiration.BackColor = Color.Silver;
            this.expiration.BorderStyle = BorderStyle.FixedSingle;
            this.expiration.Font = new Font("MS UI Gothic", 9.75f, FontStyle.Bold, GraphicsUnit.Point, 0x80);
            this.expiration.ForeColor = Color.Black;
            this.expiration.Location = new Point(160, 203);
            NumericUpDown down3 = this.expiration;
            int[] numArray9 = new int[4];
            numArray9[0] = 1;
            down3.Minimum = new decimal(numArray9);
            this.expiration.Name = "expiration";
            this.expiration.Size = new Size(48, 20);
            this.expiration.TabIndex = 0x30;
            this.expiration.TextAlign = HorizontalAlignment.Right;
            NumericUpDown up11 = this.expiration;
            int[] numArray10 = new int[4];
            numArray10[0] = 30;
            up11.Value = new decimal(numArray10);
            this.expiration.KeyDown += this.numericUpDown_KeyDown;
            this.target_folder.BackColor = Color.Silver;
            this.target_folder.BorderStyle = BorderStyle.FixedSingle;
            this.target_folder.ForeColor = Color.Black;
            this.target_folder.Location = new Point(125, 178);
            this.target_folder.Name = "target_folder";
            this.target_folder.Size = new Size(170, 19);
            this.target_folder.TabIndex = 0x2f;
            this.target_folder.Validated += this.target_folder_Validated;
            this.button4.AutoSize = true;
            this.button4.BackColor = Color.Silver;
            this.button4.FlatStyle = FlatStyle.Popup;
            this.button4.Font = new Font("MS UI Gothic", 9f, FontStyle.Bold, GraphicsUnit.Point, 0x80);
            this.button4.ForeColor = Color.Black;
            this.button4.Location = new Point(307, 178);
            this.button4.Name = "button4";
            this.button4.Size = new Size(59, 24);
            this.button4.TabIndex = 0x2d;
            this.button4.Text = "select";
            this.button4.UseVisualStyleBackColor = false;
            this.button4.Click += this.button4_Click;
            this.label16.AutoSize = true;
            this.label16.BackColor = Color.Transparent;
            this.label16.Font = new Font("MS UI Gothic", 9.75f, FontStyle.Bold, GraphicsUnit.Point, 0x80);
            this.label16.Location = new Point(12, 182);
            this.label16.Name = "label16";
            this.label16.Size = new Size(89, 13);
            this.label16.TabIndex = 0x2e;
            this.label16.Text = "画像フォルダー";
            this.label16.TextAlign = ContentAlignment.MiddleLeft;
            base.AutoScaleMode = AutoScaleMode.None;
            this.BackColor = Color.Silver;
            this.BackgroundImage = (Image) manager.GetObject("$this.BackgroundImage");
            base.ClientSize = new Size(382, 410);
            base.Controls.Add(this.button5);
            base.Controls.Add(this.Colorsample2);
            base.Controls.Add(this.label20);
            base.Controls.Add(this.label17);
            base.Controls.Add(this.label18);
            base.Controls.Add(this.expiration);
            base.Controls.Add(this.target_folder);
            base.Controls.Add(this.button4);
            base.Controls.Add(this.label16);
            base.Controls.Add(this.button3);
            base.Controls.Add(this.Colorsample);
            base.Controls.Add(this.label9);
            base.Controls.Add(this.Addins);
            base.Controls.Add(this.autolevel);
            base.Controls.Add(this.groupBox1);
            base.Controls.Add(this.slicelevel);
            base.Controls.Add(this.setupbtn);
            base.Controls.Add(this.label8);
            base.Controls.Add(this.label7);
            base.Controls.Add(this.approach);
            base.Controls.Add(this.button2);
            base.Controls.Add(this.button1);
            base.Controls.Add(this.label5);
            base.Controls.Add(this.label6);
            base.Controls.Add(this.waitting_time);
            base.Controls.Add(this.label2);
            base.Controls.Add(this.label1);
            this.ForeColor = Color.Silver;
            base.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            base.Icon = (Icon) manager.GetObject("$this.Icon");
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "settingform";
            base.ShowInTaskbar = false;
            this.Text = "パラメータ設定";
            base.Load += this.settingform_Load;
            base.Closing += this.settingform_Closing;
            ((ISupportInitialize) this.waitting_time).EndInit();
            ((ISupportInitialize) this.FITS_bright_trim).EndInit();
            ((ISupportInitialize) this.FITS_dark_trim).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((ISupportInitialize) this.expiration).EndInit();
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        /// <summary>
        /// PageDown (Keys.Next) lowers and PageUp (Keys.Prior) raises by one Increment, but only
        /// when the result stays within Minimum..Maximum. For example, FITS_dark_trim at 0.4999
        /// goes to 0.5 on PageUp, and at 0.5 it does not move.
        /// </summary>
        private void numericUpDown_KeyDown(object sender, KeyEventArgs e)
        {
            if ((e.KeyCode == Keys.Next) || (e.KeyCode == Keys.Prior))
            {
                NumericUpDown down = (NumericUpDown) sender;
                if (e.KeyCode == Keys.Next)
                {
                    if (down.Minimum <= (down.Value - down.Increment))
                    {
                        down.Value -= down.Increment;
                    }
                }
                else if (down.Maximum >= (down.Value + down.Increment))
                {
                    down.Value += down.Increment;
                }
            }
        }

        private void settingform_Load(object sender, EventArgs e)
        {
            // Adds "10%" to "90%", so the stored slicelevel is an index: 0 means 10% and 8 means
            // 90%.
            for (int i = 1; i <= 9; i++)
            {
                this.slicelevel.Items.Add(i + "0%");
            }
            this.slicelevel.SelectedIndex = this.PCset.slicelevel;
            // NumericUpDown.Value throws if the stored value lies outside the control's
            // Minimum..Maximum.
            this.waitting_time.Value = this.PCset.waitting_time;
            this.approach.Checked = this.PCset.approach;
            this.FITS_dark_trim.Value = (decimal) this.PCset.FITS_dark_trim;
            this.FITS_bright_trim.Value = (decimal) this.PCset.FITS_bright_trim;
            this.use_existent.Checked = this.PCset.use_existent;
            this.autolevel.Checked = this.PCset.autolevel;
            // The colour samples come from the Focuser, not directly from scopecolor/autocolor.
            this.Colorsample.BackColor = this.pForm.get_defcolor();
            this.Colorsample2.BackColor = this.pForm.get_defcolor2();
            this.target_folder.Text = this.PCset.target_folder;
            this.expiration.Value = this.PCset.expiration;
            this.Addins.Items.Clear();
            this.path = Dai1math.addin_path();
            List<string> list = sreach_DLLs.get_list(this.path, "");
            // "none" stays selected unless a listed DLL matches the saved add-in name.
            this.Addins.Items.Add("none");
            this.Addins.SelectedIndex = 0;
            // When the ASCOM version string sorts before "5.5", DLLs whose names contain "ASCOM"
            // are hidden. A saved ASCOM add-in is then reset to "none" in the settings object
            // itself.
            bool flag = this.pForm.ASCOMversion.CompareTo("5.5") < 0;
            for (int i = 0; i < list.Count; i++)
            {
                string str = list[i];
                if (!flag || (str.IndexOf("ASCOM") < 0))
                {
                    this.Addins.Items.Add(str);
                    if (str == this.PCset.releaseAddin)
                    {
                        this.Addins.SelectedIndex = this.Addins.Items.Count - 1;
                    }
                }
                else if (this.PCset.releaseAddin.IndexOf("ASCOM") >= 0)
                {
                    this.PCset.releaseAddin = "none";
                    this.Addins.SelectedIndex = 0;
                }
            }
            // The controller window stays disabled until Closing runs.
            if (this.pForm.ctrl != null)
            {
                this.pForm.ctrl.Enabled = false;
            }
        }

        private void settingform_Closing(object sender, CancelEventArgs e)
        {
            // Refreshes the settings menu item text whether the dialog was confirmed or cancelled.
            this.pForm.setting_menu_form.Text = this.pForm.setting_menu_form_text(true);
            if (this.pForm.ctrl != null)
            {
                this.pForm.ctrl.Enabled = true;
            }
        }

        private void target_folder_Validated(object sender, EventArgs e)
        {
            // An empty folder is accepted. A missing one only shows a warning and takes focus
            // back; it does not block saving.
            if (!string.IsNullOrEmpty(this.target_folder.Text) && !Directory.Exists(this.target_folder.Text))
            {
                MessageBox.Show(this.pForm.LC.get_massage("不正な画像フォルダーです。"), this.Text);
                this.target_folder.Focus();
            }
        }

        private void setupbtn_Click(object sender, EventArgs e)
        {
            if (this.Addins.SelectedItem != null)
            {
                // Setup is refused while the controller's release thread is running.
                if (((this.pForm.ctrl != null) && (this.pForm.ctrl.release_thread != null)) && this.pForm.ctrl.release_thread.IsAlive)
                {
                    MessageBox.Show(this.pForm.LC.get_massage("現在撮影中のため設定は出来ません。"), this.Text);
                    return;
                }
                string str = (string) this.Addins.SelectedItem;
                if ((str != "") && (str != "none"))
                {
                    try
                    {
                        // The dialog and the main toolbar stay disabled during setup and are
                        // re-enabled in finally, even if loading fails.
                        this.Enabled = false;
                        this.pForm.toolStrip1.Enabled = false;
                        this.aREL.path = this.path + "\\" + str;
                        this.aREL.connect = true;
                        this.aREL.setup();
                    }
                    catch (Exception)
                    {
                        MessageBox.Show(this.pForm.LC.get_massage("このアドインは使用できません。"), this.Text);
                    }
                    finally
                    {
                        try
                        {
                            // Errors from dispose are ignored so that re-enabling still happens.
                            this.aREL.dispose();
                        }
                        catch
                        {
                        }
                        this.pForm.toolStrip1.Enabled = true;
                        this.Enabled = true;
                    }
                }
            }
        }
    }
}
