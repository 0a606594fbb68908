/*
 * A small dialog that edits the inner and outer finder circle diameters, given as ratios to the
 * diagonal, for the Focuser form passed in. The constructor loads both values from
 * pForm.PCset.current and localizes the texts. The ValueChanged handlers keep inner below outer,
 * and FormClosing writes both values back however the dialog closes.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

namespace mivoTro
{
    /// <summary>
    /// ファインダー枠決定用
    /// </summary>
    public class circles : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Disposes the designer container only on explicit disposal, then lets the base form
        /// release its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #region Windows Form Designer

        /// <summary>
        /// Outer spans 0.01 to 1 and inner 0 to 0.99, both in 0.01 steps, so each value can sit
        /// 0.01 beside the other within its own range.
        /// </summary>
        private System.Windows.Forms.NumericUpDown outer;
        private System.Windows.Forms.NumericUpDown inner;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button button1;
        private void InitializeComponent()
        {
            this.outer = new System.Windows.Forms.NumericUpDown();
            this.inner = new System.Windows.Forms.NumericUpDown();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.button1 = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.outer)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.inner)).BeginInit();
            this.SuspendLayout();
            // 
            // outer
            // 
            this.outer.BackColor = System.Drawing.Color.Silver;
            this.outer.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.outer.DecimalPlaces = 2;
            this.outer.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.outer.ForeColor = System.Drawing.Color.Black;
            this.outer.Increment = new decimal(new int[] {
            1,
            0,
            0,
            131072});
            this.outer.Location = new System.Drawing.Point(60, 6);
            this.outer.Maximum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.outer.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            131072});
            this.outer.Name = "outer";
            this.outer.Size = new System.Drawing.Size(57, 20);
            this.outer.TabIndex = 0;
            this.outer.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.outer.Value = new decimal(new int[] {
            4,
            0,
            0,
            65536});
            this.outer.ValueChanged += new System.EventHandler(this.outer_ValueChanged);
            // 
            // inner
            // 
            this.inner.BackColor = System.Drawing.Color.Silver;
            this.inner.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.inner.DecimalPlaces = 2;
            this.inner.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.inner.ForeColor = System.Drawing.Color.Black;
            this.inner.Increment = new decimal(new int[] {
            1,
            0,
            0,
            131072});
            this.inner.Location = new System.Drawing.Point(60, 30);
            this.inner.Maximum = new decimal(new int[] {
            99,
            0,
            0,
            131072});
            this.inner.Name = "inner";
            this.inner.Size = new System.Drawing.Size(57, 20);
            this.inner.TabIndex = 1;
            this.inner.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.inner.Value = new decimal(new int[] {
            15,
            0,
            0,
            131072});
            this.inner.ValueChanged += new System.EventHandler(this.inner_ValueChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.label1.Location = new System.Drawing.Point(1, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(57, 12);
            this.label1.TabIndex = 2;
            this.label1.Text = "外円直径";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.label2.Location = new System.Drawing.Point(1, 33);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(57, 12);
            this.label2.TabIndex = 3;
            this.label2.Text = "内円直径";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(119, 9);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(83, 12);
            this.label3.TabIndex = 4;
            this.label3.Text = "対角長との比率";
            // 
            // button1
            // 
            this.button1.BackColor = System.Drawing.Color.Silver;
            this.button1.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.button1.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.button1.ForeColor = System.Drawing.Color.Black;
            this.button1.Location = new System.Drawing.Point(135, 25);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(68, 25);
            this.button1.TabIndex = 5;
            this.button1.Text = "設定";
            this.button1.UseVisualStyleBackColor = false;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // circles
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(20)))), ((int)(((byte)(0)))), ((int)(((byte)(0)))));
            this.ClientSize = new System.Drawing.Size(215, 53);
            this.ControlBox = false;
            this.Controls.Add(this.button1);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.inner);
            this.Controls.Add(this.outer);
            this.ForeColor = System.Drawing.Color.Silver;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "circles";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "ファインダー設定";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.circles_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.outer)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.inner)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
        /// <summary>
        /// The owning Focuser; its PCset.current fields are read once in the constructor and
        /// written back when the form closes.
        /// </summary>
        private Focuser pForm;
        /// <summary>
        /// ファインダー枠設定画面
        /// </summary>
        public circles(Focuser F)
        {
            InitializeComponent();
            pForm = F;
            // outer is set while inner still holds its designer value, so outer_ValueChanged may
            // raise outer. Once inner holds its saved value, outer is set again to undo that.
            outer.Value = (decimal)pForm.PCset.current.finder_dia_out;
            inner.Value = (decimal)pForm.PCset.current.finder_dia_in;
            outer.Value = (decimal)pForm.PCset.current.finder_dia_out;

            // Runs after InitializeComponent so the designer's title and control texts exist when
            // pForm.LC rewrites them.
            this.Text = pForm.LC.get_massage(this.Text);
            pForm.LC.convert(this.Controls, null);
        }
        private void outer_ValueChanged(object sender, EventArgs e)
        {
            // The handlers keep a 0.01 gap: with inner at 0.40, lowering outer to 0.40 resets it
            // to 0.41. The nested ValueChanged then finds the rule already met.
            if (inner.Value >= outer.Value) 
                outer.Value = inner.Value + new decimal(1, 0, 0, false, 2);
        }
        private void inner_ValueChanged(object sender, EventArgs e)
        {
            // Mirror of the outer rule: with outer at 0.40, raising inner to 0.40 resets it to
            // 0.39; with outer at its minimum 0.01, inner lands on 0.
            if (inner.Value >= outer.Value) 
                inner.Value = outer.Value - new decimal(1, 0, 0, false, 2);
        }

        private void circles_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Both values are saved whatever path closes the form, not only through button1, as
            // float conversions of the two-place decimals.
            pForm.PCset.current.finder_dia_out = (float)outer.Value;
            pForm.PCset.current.finder_dia_in = (float)inner.Value;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Close raises circles_FormClosing first, so the values are stored before Dispose
            // tears the form down.
            this.Close();
            this.Dispose();
        }
    }
}
