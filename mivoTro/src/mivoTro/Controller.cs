/*
 * Serves as a form for a USB HID focuser controller. Reports arrive in usb_OnDataRecieved: type
 * 0x01 replies are queued in resarray under a mutex, and type 0x02 status reports update setval
 * and the LCD label. move converts millimetres to motor steps and hands a command to sendthread,
 * and wait_stopped polls setval until the reports show the target reached. Autofocus runs on a
 * background thread. It steps through positions, fires a capture through Dai1math.Virtual_shutter,
 * waits for pForm.trials to grow, and finally moves to pForm.bestfocus.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using UsbLibrary;

namespace mivoTro
{
	// LCD 表示を書き換える
	public delegate void SetText(string text);

	/// <summary>
	/// USB コントローラ画面。フォーカサーの位置と温度を表示し、移動とオートフォーカスを行う
	/// </summary>
	public class Controller : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components = null;
		internal Label lcdTEXT;
		private NumericUpDown target;
		private Button movebtn;
		private NumericUpDown step;
		private NumericUpDown count;
		private NumericUpDown exposure;
		private Button autobtn;
		private Label label1;
		private Label label2;
		private Label label3;
		private Label label4;

		// モーター情報
		internal settings setval = new settings(0);
		// コントローラからの応答 (response)
		internal ArrayList resarray = new ArrayList();
		/// <summary>
		/// Any code that reads or removes entries from resarray must hold this mutex, because the
		/// USB callback adds to it.
		/// </summary>
		internal Mutex resarrayinuse = new Mutex();
		internal Language LC;
		internal Thread release_thread = null;
		internal actualrelease aREL = null;

		private Focuser pForm;
		internal UsbHidPort usb;

		public Controller(Focuser pForm)
		{
			InitializeComponent();
			this.pForm = pForm;
			this.LC = pForm.LC;
			this.Text = LC.get_massage(this.Text);
			LC.convert(this.Controls);
			usb = new UsbHidPort();
			usb.OnDataRecieved += new DataRecievedEventHandler(this.usb_OnDataRecieved);
			usb.CheckDevicePresent();
			// With no device present nothing is sent, and later sends go through usb as they are.
			if (usb.SpecifiedDevice != null)
			{
				// 状態の問い合わせ (応答なし)
				usb.SpecifiedDevice.SendData(new byte[] { 0x82 });
			}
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
			this.lcdTEXT = new Label();
			this.target = new NumericUpDown();
			this.movebtn = new Button();
			this.step = new NumericUpDown();
			this.count = new NumericUpDown();
			this.exposure = new NumericUpDown();
			this.autobtn = new Button();
			this.label1 = new Label();
			this.label2 = new Label();
			this.label3 = new Label();
			this.label4 = new Label();
			((System.ComponentModel.ISupportInitialize)(this.target)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.step)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.count)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.exposure)).BeginInit();
			this.SuspendLayout();
			// 
			// lcdTEXT
			// 
			this.lcdTEXT.BackColor = Color.FromArgb(40, 60, 0);
			this.lcdTEXT.BorderStyle = BorderStyle.Fixed3D;
			this.lcdTEXT.Font = new Font("Courier New", 12F, FontStyle.Bold);
			this.lcdTEXT.ForeColor = Color.GreenYellow;
			this.lcdTEXT.Location = new Point(6, 6);
			this.lcdTEXT.Name = "lcdTEXT";
			this.lcdTEXT.Size = new Size(228, 48);
			this.lcdTEXT.TextAlign = ContentAlignment.MiddleCenter;
			// 
			// label1, target, movebtn
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new Point(6, 66);
			this.label1.Name = "label1";
			this.label1.Text = "目標位置 [mm]";
			this.target.DecimalPlaces = 3;
			this.target.Increment = 0.1M;
			this.target.Location = new Point(110, 62);
			this.target.Maximum = 100;
			this.target.Name = "target";
			this.target.Size = new Size(70, 20);
			this.movebtn.BackColor = Color.Silver;
			this.movebtn.FlatStyle = FlatStyle.Popup;
			this.movebtn.ForeColor = Color.Black;
			this.movebtn.Location = new Point(184, 60);
			this.movebtn.Name = "movebtn";
			this.movebtn.Size = new Size(50, 24);
			this.movebtn.Text = "移動";
			this.movebtn.UseVisualStyleBackColor = false;
			this.movebtn.Click += new System.EventHandler(this.movebtn_Click);
			// 
			// label2, step
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new Point(6, 96);
			this.label2.Name = "label2";
			this.label2.Text = "ステップ [mm]";
			this.step.DecimalPlaces = 3;
			this.step.Increment = 0.01M;
			this.step.Location = new Point(110, 92);
			this.step.Name = "step";
			this.step.Size = new Size(70, 20);
			this.step.Value = 0.2M;
			// 
			// label3, count
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new Point(6, 122);
			this.label3.Name = "label3";
			this.label3.Text = "撮影回数";
			this.count.Location = new Point(110, 118);
			this.count.Minimum = 3;
			this.count.Name = "count";
			this.count.Size = new Size(70, 20);
			this.count.Value = 5;
			// 
			// label4, exposure
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new Point(6, 148);
			this.label4.Name = "label4";
			this.label4.Text = "露出 [秒]";
			this.exposure.Location = new Point(110, 144);
			this.exposure.Maximum = 3600;
			this.exposure.Name = "exposure";
			this.exposure.Size = new Size(70, 20);
			this.exposure.Value = 1;
			// 
			// autobtn
			// 
			this.autobtn.BackColor = Color.Silver;
			this.autobtn.FlatStyle = FlatStyle.Popup;
			this.autobtn.ForeColor = Color.Black;
			this.autobtn.Location = new Point(6, 172);
			this.autobtn.Name = "autobtn";
			this.autobtn.Size = new Size(228, 26);
			this.autobtn.Text = "オートフォーカス";
			this.autobtn.UseVisualStyleBackColor = false;
			this.autobtn.Click += new System.EventHandler(this.autobtn_Click);
			// 
			// Controller
			// 
			this.AutoScaleMode = AutoScaleMode.None;
			this.BackColor = Color.FromArgb(20, 0, 0);
			this.ClientSize = new Size(240, 204);
			this.Controls.Add(this.lcdTEXT);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.target);
			this.Controls.Add(this.movebtn);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.step);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.count);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.exposure);
			this.Controls.Add(this.autobtn);
			this.ForeColor = Color.Silver;
			this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
			this.Name = "Controller";
			this.ShowInTaskbar = false;
			this.Text = "コントローラ";
			this.FormClosing += new FormClosingEventHandler(this.Controller_FormClosing);
			((System.ComponentModel.ISupportInitialize)(this.target)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.step)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.count)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.exposure)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		// コントローラからのレポート。応答は resarray へ、状態は setval と LCD へ
		private void usb_OnDataRecieved(object sender, DataRecievedEventArgs args)
		{
			byte[] d = args.data;
			if (d.Length == 0) return;
			if (d[0] == 0x01)
			{
				// The body is the report minus its type byte, so a 9-byte report gives an 8-byte
				// body.
				response res = new response(d[0], d.Length - 1);
				Array.Copy(d, 1, res.body, 0, res.body.Length);
				resarrayinuse.WaitOne();
				try
				{
					resarray.Add(res);
				}
				finally
				{
					resarrayinuse.ReleaseMutex();
				}
			}
			else if (d[0] == 0x02 && d.Length >= 8)
			{
				// The previous values are saved before the overwrite, so they always hold the
				// report before this one.
				setval.previous_position = setval.current_position;
				setval.Dprevious_position = setval.Dcurrent_position;
				// Byte layout: bytes 1 to 4 hold the Int32 step position, byte 5 the flags, and
				// bytes 6 and 7 the Int16 temperature in tenths, which is why 8 bytes are
				// required.
				setval.current_position = BitConverter.ToInt32(d, 1);
				// For example, 2000 steps with immpp 500 gives 2000 × 500 / 1000000 = 1.000 mm.
				setval.Dcurrent_position = setval.current_position * (double)setval.immpp / 1000000.0;
				setval.is_org = (d[5] & 1) != 0;
				setval.moving = (d[5] & 2) != 0;
				// A raw value of 235 gives 23.5.
				setval.Temp1 = BitConverter.ToInt16(d, 6) / 10.0;
				setLCD(string.Format(LC.get_massage("位置 {0:0.000} mm%r%n温度 {1:0.0} ℃"), setval.Dcurrent_position, setval.Temp1));
			}
		}
		// LCD に表示する
		private void setLCD(string text)
		{
			// The USB callback may run off the UI thread, so the update is posted to the label's
			// thread, and it is skipped once the form is disposed.
			if (lcdTEXT.InvokeRequired)
			{
				if (!IsDisposed) lcdTEXT.BeginInvoke(new SetText(setLCD), text);
				return;
			}
			lcdTEXT.Text = text;
		}
		/// <summary>
		/// 指定位置 [mm] へ移動する
		/// </summary>
		internal void move(double mm)
		{
			// This is the inverse of the conversion in the report handler: 1.000 mm with immpp 500
			// gives 2000 steps.
			int steps = (int)Math.Round(mm * 1000000.0 / setval.immpp);
			byte[] data = new byte[5];
			data[0] = 0x01;
			// Command 0x01 is followed by the step count in the machine's byte order, as
			// BitConverter produces it.
			BitConverter.GetBytes(steps).CopyTo(data, 1);
			// wait_stopped compares reported positions against this.
			setval.terminal_position = steps;
			sendthread st = new sendthread(this, usb, data);
			st.setLCD += new SetText(setLCD);
			st.send();
		}
		private void movebtn_Click(object sender, EventArgs e)
		{
			move((double)target.Value);
		}
		// 移動が終わるまで待つ
		private bool wait_stopped()
		{
			// The timeout is span / maxpps plus 5 seconds. For example, 10000 / 1000 + 5 gives 15
			// s.
			int limit = Environment.TickCount + 1000 * (setval.span / setval.maxpps + 5);
			while (Environment.TickCount < limit)
			{
				Thread.Sleep(100);
				if (!setval.moving && setval.current_position == setval.terminal_position) return true;
			}
			return false;
		}

		#region オートフォーカス
		private double af_step;
		private int af_count;
		private int af_exposure;

		private void autobtn_Click(object sender, EventArgs e)
		{
			// Only one autofocus run at a time.
			if (release_thread != null && release_thread.IsAlive) return;
			// Control values are copied here on the UI thread, because the worker thread must not
			// read controls.
			af_step = (double)step.Value;
			af_count = (int)count.Value;
			af_exposure = (int)exposure.Value;
			release_thread = new Thread(new ThreadStart(this.autofocus));
			release_thread.IsBackground = true;
			release_thread.Start();
		}
		// 位置をずらしながら撮影し、測定結果の最良焦点へ移動する
		private void autofocus()
		{
			try
			{
				run_autofocus();
			}
			finally
			{
				// The picture is refreshed however run_autofocus ends, whether by an early return
				// or an exception.
				pForm.BeginInvoke((MethodInvoker)delegate { pForm.picture.Invalidate(); });
			}
		}
		private void run_autofocus()
		{
			bool capture = true;
			// Invoke blocks until the UI thread has run the delegate, so capture is set before the
			// test below.
			pForm.Invoke((MethodInvoker)delegate
			{
				capture = pForm.capture_start || pForm.start_capture();
				pForm.picture.Invalidate();
			});
			if (!capture) return;
			PCsettings pc = pForm.PCset.current;
			double start = setval.Dcurrent_position;
			// With approach set, positions descend. For example, start 10, step 0.2 and count 5
			// give 10, 9.8, 9.6, 9.4, 9.2.
			double sign = pc.approach ? -1 : 1;
			for (int k = 0; k < af_count; k++)
			{
				double pos = start + sign * k * af_step;
				this.Invoke((MethodInvoker)delegate { move(pos); });
				// A timeout here is not checked, so the capture goes ahead at wherever the motor
				// stopped.
				wait_stopped();
				Thread.Sleep(pc.waitting_time * 1000);
				// The trial count is taken before the shutter fires, so any new entry belongs to
				// this frame.
				int measured = pForm.trials.Count;
				if (!Dai1math.Virtual_shutter(pc.releaseAddin, af_exposure, true, ref aREL)) return;
				// expiration is in seconds and caps the wait for the measured image.
				int limit = Environment.TickCount + pc.expiration * 1000;
				while (pForm.trials.Count <= measured && Environment.TickCount < limit)
				{
					Thread.Sleep(100);
				}
				if (pForm.trials.Count <= measured)
				{
					pForm.Invoke((MethodInvoker)delegate
					{
						MessageBox.Show(pForm, LC.get_massage("画像が届きませんでした。オートフォーカスを中止します。"), this.Text);
					});
					return;
				}
			}
			// A NaN best focus leaves the motor at the last sampled position.
			if (!double.IsNaN(pForm.bestfocus))
			{
				this.Invoke((MethodInvoker)delegate { move(pForm.bestfocus); });
				wait_stopped();
			}
		}
		#endregion

		private void Controller_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (release_thread != null && release_thread.IsAlive)
			{
				// Aborting stops the autofocus loop before the shutter add-in and USB port are
				// released below.
				release_thread.Abort();
			}
			if (aREL != null)
			{
				// Clearing aREL makes the next Virtual_shutter call build a new release object.
				aREL.dispose();
				aREL = null;
			}
			usb.Dispose();
		}
	}
}
