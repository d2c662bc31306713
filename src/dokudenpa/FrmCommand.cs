/*
 * A small console window for sending commands. Each line confirmed with Enter is echoed, then sent
 * to the window in hwndMainFrm as an SSTP NOTIFY with event OnDokudenpaCommand. Replies arrive as
 * WM_COPYDATA messages in WndProc, which prints only their Event and Reference lines. hwndMainFrm
 * must be set before the first line is sent.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace dokudenpa
{
    public class FrmCommand : Form
    {
        private const int WM_COPYDATA = 0x004A;

        /// <summary>
        /// Matches the Win32 COPYDATASTRUCT layout, so the pointer in a WM_COPYDATA lParam can be
        /// read with Marshal.PtrToStructure; the field order must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        private System.ComponentModel.IContainer components = null;
        private TextBox txtCommand;
        private TextBox txtResult;

        /// <summary>コマンドの送り先（FrmMain）</summary>
        public IntPtr hwndMainFrm;

        public FrmCommand()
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
            this.txtCommand = new System.Windows.Forms.TextBox();
            this.txtResult = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // txtCommand
            // 
            this.txtCommand.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.txtCommand.Name = "txtCommand";
            this.txtCommand.Size = new System.Drawing.Size(400, 19);
            this.txtCommand.TabIndex = 0;
            this.txtCommand.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtCommand_KeyDown);
            // 
            // txtResult
            // 
            this.txtResult.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtResult.Multiline = true;
            this.txtResult.Name = "txtResult";
            this.txtResult.ReadOnly = true;
            this.txtResult.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtResult.Size = new System.Drawing.Size(400, 281);
            this.txtResult.TabIndex = 1;
            this.txtResult.TabStop = false;
            // 
            // FrmCommand
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(400, 300);
            this.Controls.Add(this.txtResult);
            this.Controls.Add(this.txtCommand);
            this.Name = "FrmCommand";
            this.Text = "コマンドライン";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FrmCommand_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        /// <summary>閉じても隠すだけ（FrmMainが同じ窓をまた出す）</summary>
        private void FrmCommand_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only a close by the user becomes a hide; closes for any other reason, such as
            // application exit, go through.
            if (e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            Hide();
        }

        /// <summary>Enterで入力行をSSTP(NOTIFY)で送る</summary>
        private void txtCommand_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            // Keeps the Enter from being passed on to the single-line box as a key press.
            e.SuppressKeyPress = true;
            string command = this.txtCommand.Text;
            this.txtCommand.Clear();
            _Print("> " + command);

            SSTPLib.SSTPMessage sm = new SSTPLib.SSTPMessage();
            sm.Method = SSTPLib.SSTPMethod.Notify;
            sm.CharSet = SSTPLib.SSTPCharset.UTF8;
            sm.HWnd = (int)this.Handle;
            sm.Event = "OnDokudenpaCommand";
            // Reference0 is this window's handle as decimal text and Reference1 the line exactly
            // as typed, even when it is empty.
            sm.References = new string[] { ((int)this.Handle).ToString(), command };
            // Waits at most 3000 ms; a false result is only printed, and the line is not sent
            // again.
            if (!SSTPLib.DSSTPSender.SendWMCopyDataNoBlock(this.hwndMainFrm, this.Handle, sm.GetRequest(), 3000))
            {
                _Print("送信できませんでした");
            }
        }

        private void _Print(string text)
        {
            this.txtResult.AppendText(text + "\r\n");
        }

        /// <summary>返事（WM_COPYDATA）のEventとReferenceを表示する</summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg != WM_COPYDATA)
            {
                base.WndProc(ref m);
                return;
            }
            // The sender owns the data, so the bytes are copied out before they are decoded.
            COPYDATASTRUCT cds = (COPYDATASTRUCT)Marshal.PtrToStructure(m.LParam, typeof(COPYDATASTRUCT));
            byte[] buff = new byte[cds.cbData];
            Marshal.Copy(cds.lpData, buff, 0, cds.cbData);
            foreach (string line in Encoding.UTF8.GetString(buff).Split(new string[] { "\r\n" }, StringSplitOptions.None))
            {
                // Keeps only the Event and Reference lines, so "Reference1: 8" is printed while
                // the Sender and Charset headers are skipped.
                if (line.StartsWith("Event:") || line.StartsWith("Reference"))
                {
                    _Print(line);
                }
            }
            // A result of 1 marks the message as handled; WM_COPYDATA never reaches base.WndProc.
            m.Result = (IntPtr)1;
        }
    }
}
