/*
 * Shows a small top-most dialog that asks for a position and writes it to the owning Focuser's
 * PS_pos before closing. The start value is inival, replaced by setting.Dcurrent_position when the
 * Focuser has a controller whose settings have is_org set. Enter moves focus to the accept button,
 * and a second Enter accepts. Escape asks for confirmation; on Yes it writes Double.MaxValue and
 * closes. All texts go through pForm.LC once layout is built.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace mivoTro
{
	/// <summary>
	/// pos の概要の説明です。
	/// </summary>
	public class posent : System.Windows.Forms.Form
	{
		private Focuser pForm;
        public posent(Focuser pForm, double inival)
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();

            this.pForm=pForm;
            this.pos.Value=(decimal)inival;
            if (pForm.ctrl!=null){
                settings setting=pForm.ctrl.setval;
                if (pForm.ctrl != null && setting.is_org)
                {
                    this.pos.Value = (decimal)setting.Dcurrent_position;
                }
            }
            // Runs after InitializeComponent so the designer's captions exist to be converted.
            change_the_world();
        }
        /// <summary>
        /// Passes the caption and every control through pForm.LC to get the text for the current
        /// language.
        /// </summary>
        private void change_the_world()
        {
            this.Text = pForm.LC.get_massage(this.Text);
            pForm.LC.convert(this.Controls);
        }

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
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
            this.pos = new System.Windows.Forms.NumericUpDown();
            this.accept = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pos)).BeginInit();
            this.SuspendLayout();
            // 
            // pos
            // 
            this.pos.BackColor = System.Drawing.Color.Silver;
            this.pos.DecimalPlaces = 3;
            this.pos.Font = new System.Drawing.Font("MS UI Gothic", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.pos.ForeColor = System.Drawing.Color.Black;
            this.pos.Increment = new decimal(new int[] {
            1,
            0,
            0,
            196608});
            this.pos.Location = new System.Drawing.Point(3, 12);
            this.pos.Minimum = new decimal(new int[] {
            100,
            0,
            0,
            -2147483648});
            this.pos.Name = "pos";
            this.pos.Size = new System.Drawing.Size(104, 31);
            this.pos.TabIndex = 0;
            this.pos.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.pos.KeyDown += new System.Windows.Forms.KeyEventHandler(this.posent_KeyDown);
            // 
            // accept
            // 
            this.accept.BackColor = System.Drawing.Color.Silver;
            this.accept.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.accept.Font = new System.Drawing.Font("MS UI Gothic", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.accept.ForeColor = System.Drawing.Color.Black;
            this.accept.Location = new System.Drawing.Point(111, 13);
            this.accept.Name = "accept";
            this.accept.Size = new System.Drawing.Size(104, 32);
            this.accept.TabIndex = 2;
            this.accept.Text = "決　定";
            this.accept.UseVisualStyleBackColor = false;
            this.accept.Click += new System.EventHandler(this.accept_Click);
            this.accept.KeyDown += new System.Windows.Forms.KeyEventHandler(this.accept_KeyDown);
            // 
            // label1
            // 
            this.label1.BackColor = System.Drawing.Color.Transparent;
            this.label1.Location = new System.Drawing.Point(-1, -1);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(216, 14);
            this.label1.TabIndex = 3;
            this.label1.Text = "中止する場合は「Esc」キーを押します";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // posent
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(20)))), ((int)(((byte)(0)))), ((int)(((byte)(0)))));
            this.ClientSize = new System.Drawing.Size(216, 46);
            this.ControlBox = false;
            this.Controls.Add(this.accept);
            this.Controls.Add(this.pos);
            this.Controls.Add(this.label1);
            this.ForeColor = System.Drawing.Color.Silver;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "posent";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "位置情報入力";
            this.TopMost = true;
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.posent_KeyDown);
            ((System.ComponentModel.ISupportInitialize)(this.pos)).EndInit();
            this.ResumeLayout(false);

		}
		#endregion

        private System.Windows.Forms.NumericUpDown pos;
        private System.Windows.Forms.Button accept;

        private void posent_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case System.Windows.Forms.Keys.Escape:
                    if (MessageBox.Show(pForm.LC.get_massage("キャプチャを終了してもいいですか。"), this.Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
                    {
                        // Double.MaxValue is written here in place of an entered position.
                        pForm.PS_pos = Double.MaxValue;
                        this.Close();
                        return;
                    }
                    break;
                case System.Windows.Forms.Keys.Return:
                    // Only moves focus; accept_KeyDown handles the Enter pressed on the button.
                    accept.Select();
                    break;
            }
        }

        private void accept_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                accept_Click(sender, new EventArgs());
            }
        }

        private void accept_Click(object sender, System.EventArgs e)
        {
            // The entered decimal is returned to the owner as a double.
            pForm.PS_pos=(double)pos.Value;
            this.Close();
        }
        private System.Windows.Forms.Label label1;
        private System.ComponentModel.Container components;

    }
}
