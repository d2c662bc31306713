/*
 * A read-only log window that any thread can append lines to through _output, which keeps its text
 * while hidden.
 */
using System;
using System.Windows.Forms;

namespace dokudenpa
{
    public class FrmTrace : Form
    {
        private System.ComponentModel.IContainer components = null;
        private TextBox txtTrace;

        public FrmTrace()
        {
            InitializeComponent();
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
            this.txtTrace = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // txtTrace
            // 
            this.txtTrace.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtTrace.Multiline = true;
            this.txtTrace.Name = "txtTrace";
            this.txtTrace.ReadOnly = true;
            this.txtTrace.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtTrace.Size = new System.Drawing.Size(400, 300);
            this.txtTrace.TabIndex = 0;
            // 
            // FrmTrace
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(400, 300);
            this.Controls.Add(this.txtTrace);
            this.Name = "FrmTrace";
            this.Text = "トレース出力";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FrmTrace_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        /// <summary>閉じても隠すだけ（FrmMainが同じ窓をまた出す）</summary>
        private void FrmTrace_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closes for reasons other than the user, such as application exit, are not cancelled.
            if (e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            Hide();
        }

        /// <summary>1行追加する（別スレッドからも呼ばれる）</summary>
        public void _output(string text)
        {
            if (this.InvokeRequired)
            {
                // Queues the line on the window's thread without waiting, so the calling worker
                // keeps going.
                this.BeginInvoke(new Action<string>(_output), text);
                return;
            }
            this.txtTrace.AppendText(text + "\r\n");
        }
    }
}
