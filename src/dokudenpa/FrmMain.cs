/*
 * Runs as a tray-icon form that learns word triples from text into a SQLite table and chains them
 * back into generated sentences. It also answers commands that other windows send as WM_COPYDATA
 * messages. Text from the dialogs, files, URLs or commands is queued in gakusyulist and drained by
 * the bgwGakusyu worker, which runs it through _Sanitize and _Wakati and records each word with
 * its neighbours via _InsertOrCountUp. Generation runs on bgwDenpa: _CreateDenpa calls _Rensa
 * backwards and then forwards, and each step in _GetRensa picks a row at random, weighted by its
 * count. The constructor must load and check options before opening the database, because the
 * database path comes from them; defaultdbcmd serves the UI thread, while each worker opens and
 * closes its own connection through _InitDataBase. Command replies are built in DoCommand and sent
 * from bgwSendMessanger, either at once or after generation finishes.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using MecabCSharp;

namespace dokudenpa
{
    /// <summary>
    /// The form itself stays minimized and out of the taskbar; all user interaction goes through
    /// the tray icon's context menu, balloons and the command messages handled in WndProc.
    /// </summary>
    public class FrmMain : Form
    {
        /// <summary>
        /// Prefix list used in two places: _CleanUp strips these from the start of generated text,
        /// and _Wakati_Simple cuts them out as tokens of their own. In _Wakati_Simple the first
        /// entry in array order that matches the remaining text wins, so reordering the array can
        /// change how text is split.
        /// </summary>
        public static string[] zyoshies =
        {
            "しか",
            "だけ",
            "ばかり",
            "くらい",
            "ほど",
            "など",
            "でも",
            "まで",
            "さえ",
            "こそ",
            "から",
            "より"
        };

        #region メッセージコード

        /// <summary>メッセージコード(参照元)</summary>
        private const int WM_COPYDATA = 0x004A;
        private const int WM_DESTROY = 0x0002;

        //http://msdn.microsoft.com/en-us/library/cc410849.aspx
        /// <summary>メッセージコード(子ウィンドウの作成)</summary>
        private const int WS_CHILD = 0x40000000;

        /// <summary>メッセージコード(ウィンドウは表示状態)</summary>
        private const int WS_VISIBLE = 0x10000000;

        #endregion メッセージコード

        #region メッセージ構造体

        /// <summary>
        /// Sequential layout lets Marshal.PtrToStructure in WndProc read the fields in the same
        /// order as the native structure; cbData is the byte count of the buffer at lpData.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;//pointer
            public int cbData;
            public IntPtr lpData;//pointer
        }

        #endregion メッセージ構造体

        private System.ComponentModel.IContainer components;
        private NotifyIcon notifyIcon;
        private ContextMenuStrip cMenu;
        private ToolStripMenuItem cmenuExit;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem cmenuFromText;
        private ToolStripMenuItem cMenuFromFile;
        private ToolStripMenuItem cMenuFromURL;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripMenuItem cmenuDokudenpa1;
        private OpenFileDialog ofdGakusyu;
        private ToolStripMenuItem cmenuCommandLine;
        private ToolStripMenuItem cmenuSmallDB;
        private ToolStripSeparator toolStripSeparator3;
        private System.ComponentModel.BackgroundWorker bgwGakusyu;
        private System.ComponentModel.BackgroundWorker bgwDenpa;
        private System.Windows.Forms.Timer tmrCount;
        private ToolStripMenuItem cmenuTrace;
        /// <summary>
        /// Command on the connection opened in the constructor, used only from UI-thread paths
        /// (counting, random word, analyze, compact). Background workers must not use it; they open
        /// their own connections through _InitDataBase.
        /// </summary>
        private IDbCommand defaultdbcmd = null;
        private ToolStripSeparator toolStripSeparator4;
        private ToolStripMenuItem cmenuAbout;
        private ToolStripMenuItem cmenuAnalyze;
        private System.ComponentModel.BackgroundWorker bgwSendMessanger;

        /// <summary>
        /// Filled by _LoadOption and completed with defaults by _CheckOption; written back to the
        /// .opt file by _SaveOption when the form closes.
        /// </summary>
        public Option opt;
        /// <summary>
        /// FIFO queue of texts waiting to be learned. It is created lazily in _Gakusyu, and every
        /// read or write of it happens inside lock on the list itself, because the UI thread adds
        /// to it while the learning worker removes from it.
        /// </summary>
        public List<string> gakusyulist;
        public FrmCommand frmCommand;
        /// <summary>
        /// FrmMain_Load writes this form's window handle as a 32-bit value at m_hNativeAddress,
        /// which is how the window used for receiving SSTP messages is attached.
        /// </summary>
        public SSTPLib.FMO fmo;

        public FrmTrace frmTrace;

        /// <summary>
        /// Created on first use in _Wakati and locked around each Parse call, because both the
        /// learning worker and UI-thread commands can tokenize text.
        /// </summary>
        public Mecab mecab;

        /// <summary>
        /// These three patterns are compiled once in _Sanitize from the option strings; once built,
        /// later changes to those options no longer affect them.
        /// </summary>
        private Regex tango;
        private Regex deletetango;
        private Regex beforedelete;

        /// <summary>
        /// Reset at the start of each _CreateDenpa run; _Rensa adds the starting keyword to it.
        /// </summary>
        public List<string> looplist;

        /// <summary>実行ファイル名（拡張子なし）</summary>
        private string appname = Path.GetFileNameWithoutExtension(Application.ExecutablePath);

        /// <summary>Mecab用分割キャラクタ</summary>
        public char[] mecab_split = { ' ', '\n', '\r' };

        /// <summary>乱数生成器</summary>
        private Random rand = new Random();

        /// <summary>
        /// Order matters: the option file is read and defaults are filled before _InitDataBase,
        /// because the database path is taken from opt.databasename. If loading fails, opt stays
        /// null and _CheckOption creates a fresh Option.
        /// </summary>
        public FrmMain()
        {
            InitializeComponent();

            //settings
            _LoadOption();
            _CheckOption();

            // DBの初期化
            defaultdbcmd = _InitDataBase(this.opt.databasename);
            // Overrides the 120-second timeout that _InitDataBase sets, but only for this
            // UI-thread command.
            defaultdbcmd.CommandTimeout = 30;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
                // NotifyIcon is disposed explicitly as well as through components, per the
                // existing note about Mono.
                notifyIcon.Dispose(); // Mono: NotifyIcon(IContainer)はcomponentsに入らない
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナで生成されたコード

        /// <summary>
        /// Designer-generated setup. tmrCount fires every 60000 ms (one minute). bgwGakusyu both
        /// reports progress and supports cancellation, while bgwDenpa only supports cancellation.
        /// bgwSendMessanger supports neither.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.cMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.cmenuExit = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.cmenuDokudenpa1 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.cmenuFromText = new System.Windows.Forms.ToolStripMenuItem();
            this.cMenuFromFile = new System.Windows.Forms.ToolStripMenuItem();
            this.cMenuFromURL = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.cmenuCommandLine = new System.Windows.Forms.ToolStripMenuItem();
            this.cmenuTrace = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.cmenuAnalyze = new System.Windows.Forms.ToolStripMenuItem();
            this.cmenuSmallDB = new System.Windows.Forms.ToolStripMenuItem();
            this.cmenuAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.ofdGakusyu = new System.Windows.Forms.OpenFileDialog();
            this.bgwGakusyu = new System.ComponentModel.BackgroundWorker();
            this.bgwDenpa = new System.ComponentModel.BackgroundWorker();
            this.tmrCount = new System.Windows.Forms.Timer(this.components);
            this.bgwSendMessanger = new System.ComponentModel.BackgroundWorker();
            this.cMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenuStrip = this.cMenu;
            this.notifyIcon.Visible = true;
            this.notifyIcon.DoubleClick += new System.EventHandler(this.notifyIcon_DoubleClick);
            // 
            // cMenu
            // 
            this.cMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.cmenuExit,
            this.toolStripSeparator1,
            this.cmenuDokudenpa1,
            this.toolStripSeparator2,
            this.cmenuFromText,
            this.cMenuFromFile,
            this.cMenuFromURL,
            this.toolStripSeparator3,
            this.cmenuCommandLine,
            this.cmenuTrace,
            this.toolStripSeparator4,
            this.cmenuAnalyze,
            this.cmenuSmallDB,
            this.cmenuAbout});
            this.cMenu.Name = "cMenu";
            this.cMenu.Size = new System.Drawing.Size(188, 248);
            // 
            // cmenuExit
            // 
            this.cmenuExit.Image = global::dokudenpa.Properties.Resources.DeleteHS;
            this.cmenuExit.ImageTransparentColor = System.Drawing.Color.Black;
            this.cmenuExit.Name = "cmenuExit";
            this.cmenuExit.Size = new System.Drawing.Size(187, 22);
            this.cmenuExit.Text = "終了(&X)";
            this.cmenuExit.Click += new System.EventHandler(this.cmenuExit_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(184, 6);
            // 
            // cmenuDokudenpa1
            // 
            this.cmenuDokudenpa1.Image = global::dokudenpa.Properties.Resources.WarningHS;
            this.cmenuDokudenpa1.ImageTransparentColor = System.Drawing.Color.Black;
            this.cmenuDokudenpa1.Name = "cmenuDokudenpa1";
            this.cmenuDokudenpa1.Size = new System.Drawing.Size(187, 22);
            this.cmenuDokudenpa1.Text = "どくでんぱ(&1)";
            this.cmenuDokudenpa1.Click += new System.EventHandler(this.cmenuDokudenpa1_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(184, 6);
            // 
            // cmenuFromText
            // 
            this.cmenuFromText.Image = global::dokudenpa.Properties.Resources.EditCodeHS;
            this.cmenuFromText.ImageTransparentColor = System.Drawing.Color.Black;
            this.cmenuFromText.Name = "cmenuFromText";
            this.cmenuFromText.Size = new System.Drawing.Size(187, 22);
            this.cmenuFromText.Text = "テキストの学習...(&T)";
            this.cmenuFromText.Click += new System.EventHandler(this.cmenuFromText_Click);
            // 
            // cMenuFromFile
            // 
            this.cMenuFromFile.Image = global::dokudenpa.Properties.Resources.CopyHS;
            this.cMenuFromFile.ImageTransparentColor = System.Drawing.Color.Black;
            this.cMenuFromFile.Name = "cMenuFromFile";
            this.cMenuFromFile.Size = new System.Drawing.Size(187, 22);
            this.cMenuFromFile.Text = "ファイルから学習...(&F)";
            this.cMenuFromFile.Click += new System.EventHandler(this.cMenuFromFile_Click);
            // 
            // cMenuFromURL
            // 
            this.cMenuFromURL.Image = global::dokudenpa.Properties.Resources.PublishPlanHS;
            this.cMenuFromURL.ImageTransparentColor = System.Drawing.Color.Black;
            this.cMenuFromURL.Name = "cMenuFromURL";
            this.cMenuFromURL.Size = new System.Drawing.Size(187, 22);
            this.cMenuFromURL.Text = "URLから学習...(&U)";
            this.cMenuFromURL.Click += new System.EventHandler(this.cMenuFromURL_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(184, 6);
            // 
            // cmenuCommandLine
            // 
            this.cmenuCommandLine.Image = global::dokudenpa.Properties.Resources.FullScreenHS;
            this.cmenuCommandLine.ImageTransparentColor = System.Drawing.Color.Black;
            this.cmenuCommandLine.Name = "cmenuCommandLine";
            this.cmenuCommandLine.Size = new System.Drawing.Size(187, 22);
            this.cmenuCommandLine.Text = "コマンドライン(&C)";
            this.cmenuCommandLine.Click += new System.EventHandler(this.cmenuCommandLine_Click);
            // 
            // cmenuTrace
            // 
            this.cmenuTrace.Image = global::dokudenpa.Properties.Resources.TextboxHS;
            this.cmenuTrace.ImageTransparentColor = System.Drawing.Color.Black;
            this.cmenuTrace.Name = "cmenuTrace";
            this.cmenuTrace.Size = new System.Drawing.Size(187, 22);
            this.cmenuTrace.Text = "トレース出力(&D)";
            this.cmenuTrace.Click += new System.EventHandler(this.cmenuTrace_Click);
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new System.Drawing.Size(184, 6);
            // 
            // cmenuAnalyze
            // 
            this.cmenuAnalyze.Name = "cmenuAnalyze";
            this.cmenuAnalyze.Size = new System.Drawing.Size(187, 22);
            this.cmenuAnalyze.Text = "DBの解析（analyze)";
            this.cmenuAnalyze.Click += new System.EventHandler(this.cmenuAnalyze_Click);
            // 
            // cmenuSmallDB
            // 
            this.cmenuSmallDB.ImageTransparentColor = System.Drawing.Color.Black;
            this.cmenuSmallDB.Name = "cmenuSmallDB";
            this.cmenuSmallDB.Size = new System.Drawing.Size(187, 22);
            this.cmenuSmallDB.Text = "DBの切り詰め(compact)";
            this.cmenuSmallDB.Click += new System.EventHandler(this.cmenuSmallDB_Click);
            // 
            // cmenuAbout
            // 
            this.cmenuAbout.Name = "cmenuAbout";
            this.cmenuAbout.Size = new System.Drawing.Size(187, 22);
            this.cmenuAbout.Text = "バージョン情報(&A)";
            this.cmenuAbout.Click += new System.EventHandler(this.cmenuAbout_Click);
            // 
            // ofdGakusyu
            // 
            this.ofdGakusyu.AddExtension = false;
            this.ofdGakusyu.Filter = "テキストファイル(*.txt)|*.txt|すべてのファイル|*.*";
            this.ofdGakusyu.Multiselect = true;
            this.ofdGakusyu.RestoreDirectory = true;
            this.ofdGakusyu.Title = "ファイルを選択（複数可能）";
            // 
            // bgwGakusyu
            // 
            this.bgwGakusyu.WorkerReportsProgress = true;
            this.bgwGakusyu.WorkerSupportsCancellation = true;
            this.bgwGakusyu.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgwGakusyu_DoWork);
            this.bgwGakusyu.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bgwGakusyu_RunWorkerCompleted);
            this.bgwGakusyu.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.bgwGakusyu_ProgressChanged);
            // 
            // bgwDenpa
            // 
            this.bgwDenpa.WorkerSupportsCancellation = true;
            this.bgwDenpa.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgwDenpa_DoWork);
            // 
            // tmrCount
            // 
            this.tmrCount.Interval = 60000;
            this.tmrCount.Tick += new System.EventHandler(this.tmrCount_Tick);
            // 
            // bgwSendMessanger
            // 
            this.bgwSendMessanger.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgwSendMessanger_DoWork);
            // 
            // FrmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(94, 75);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Name = "FrmMain";
            this.ShowInTaskbar = false;
            this.Text = "毒電波";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FrmMain_FormClosed);
            this.Load += new System.EventHandler(this.FrmMain_Load);
            this.cMenu.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        /// <summary>
        /// The trace window is created here even when hidden, because _Trace, the learning worker
        /// and _SaveOption all read frmTrace.Visible. This handler also writes the form's handle
        /// into the shared memory at fmo.m_hNativeAddress and starts the once-a-minute count
        /// refresh.
        /// </summary>
        private void FrmMain_Load(object sender, EventArgs e)
        {
            notifyIcon.Icon = this.Icon;
            if (this.frmTrace == null)
            {
                this.frmTrace = new FrmTrace();
            }
            if (this.opt.isTraceWnd)
            {
                _ShowTraceWnd();
            }
            // Shows the initial word count in the balloon, tooltip and trace.
            _ResetOutput();

            //SSTP受け取り用の窓をくっつける
            Marshal.WriteInt32((IntPtr)fmo.m_hNativeAddress, (int)this.Handle);

            //1分おきに出力を更新する
            tmrCount.Start();
        }

        private void _ShowTraceWnd()
        {
            if (!this.frmTrace.Visible)
            {
                this.frmTrace.Show();
            }
        }

        /// <summary>
        /// Does nothing while the trace window is hidden, so tracing costs nothing in normal use.
        /// It is called from the UI thread and from the worker threads alike.
        /// </summary>
        private void _Trace(string text)
        {
            if (this.frmTrace == null || !this.frmTrace.Visible) return;
            this.frmTrace._output(text);
        }

        /// <summary>
        /// The timer is stopped first so that no tick starts new output while shutting down. Each
        /// worker gets up to 10 cancellation requests 100 ms apart (about one second), stopping
        /// early once IsBusy reads false. CancelAsync only sets CancellationPending, which _Rensa
        /// and _GakusyuWorker check between steps.
        /// </summary>
        private void FrmMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            tmrCount.Stop();

            // 電波生成ループを抜けさせる
            for (int i = 0; i < 10; i++)
            {
                if (!this.bgwDenpa.IsBusy) break;
                this.bgwDenpa.CancelAsync();
                System.Threading.Thread.Sleep(100);
            }
            // 学習ループを抜けさせる
            for (int i = 0; i < 10; i++)
            {
                if (!this.bgwGakusyu.IsBusy) break;
                this.bgwGakusyu.CancelAsync();
                System.Threading.Thread.Sleep(100);
            }

            //学習情報を解放
            if (this.gakusyulist != null)
            {
                lock (this.gakusyulist)
                {
                    // Emptying the queue makes the learning worker's next dequeue find nothing, so
                    // it leaves its loop even if cancellation was missed.
                    this.gakusyulist.Clear();
                }
            }

            //オプション保存
            _SaveOption();

            // DBを閉じる
            defaultdbcmd.Connection.Close();
        }

        #region オプション

        /// <summary>オプションファイルの読み込み</summary>
        private void _LoadOption()
        {
            // The option file sits next to the executable and is named after it with an .opt
            // extension; its content is the XML-serialized Option.
            FileInfo fi = new FileInfo(Application.StartupPath + "\\" + appname + ".opt");
            Option loaded = null;
            if (fi.Exists)
            {
                FileStream fs = null;
                try
                {
                    fs = fi.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    System.Xml.Serialization.XmlSerializer xsr = new System.Xml.Serialization.XmlSerializer(typeof(Option));
                    loaded = (Option)xsr.Deserialize(fs);
                }
                catch (Exception ex)
                {
                    // A read or parse failure is only reported; loaded stays null and opt is left
                    // as it was, so _CheckOption supplies defaults afterwards.
                    MessageBox.Show(this, "オプション読み込みに失敗しました：" + ex.Message, "エラー");
                }
                finally
                {
                    if (fs != null) fs.Close();
                }
            }
            if (loaded != null) this.opt = loaded;
        }

        /// <summary>
        /// Fills every missing or out-of-range setting with a default, so the rest of the code can
        /// assume non-empty values; for example, a maxlength of 0 or a negative value becomes 100.
        /// It is called again after the lineend command, so an empty lineend reverts to the
        /// default. opt.mode is not defaulted here and may stay null, which _GetRensa accepts.
        /// </summary>
        private void _CheckOption()
        {
            if (this.opt == null)
            {
                this.opt = new Option();
                this.opt.databasename = null;
                this.opt.maxlength = 0;
                this.opt.lineend = null;
                this.opt.isBalloonHint = true;
                this.opt.isTraceWnd = false;
                this.opt.isMecabUse = true;
                this.opt.deleteRegexp = null;
                this.opt.isSQLEnable = false;
                this.opt.isExternalFileEnable = false;
                this.opt.isBusyOnGakusyu = true;
            }

            if (this.opt.databasename == null
                || this.opt.databasename == "")
            {
                // _InitDataBase passes this through Path.Combine with the startup path, so a
                // relative name ends up in the program folder and an absolute one is used as
                // given.
                this.opt.databasename = Application.StartupPath + "\\" + appname + ".db";
            }
            if (this.opt.maxlength <= 0)
            {
                this.opt.maxlength = 100;
            }
            if (this.opt.lineend == null || this.opt.lineend == "")
            {
                // Each character is a candidate sentence ending that _CreateDenpa picks uniformly,
                // so repeats add weight: with this default, the first character has a 3 in 5
                // chance.
                this.opt.lineend = "。。。！？";
            }
            if (this.opt.deleteRegexp == null)
            {
                // Deletes the listed full-width punctuation and any run that starts with a
                // backslash or percent sign followed by bracket, alphanumeric, comma,
                // exclamation-mark or underscore characters.
                this.opt.deleteRegexp = @"([！？。（）【】『』＜＞「」《》]|[\\%][\(\)\[\]0-9a-zA-Z,!_]+)";
            }
            if (this.opt.bunsyoRegexp == null)
            {//括弧は、くくったほうのパターンを採用する
                // _Sanitize depends on the group names mode and sentence. An ASCII-parenthesized
                // word becomes a mode, and any run of word characters and the listed marks becomes
                // a sentence.
                this.opt.bunsyoRegexp = @"(\((?<mode>[\-_0-9a-zA-Z ]+)\)|(?<sentence>[\w、・－～…]+))";
            }
            if (this.opt.notBunsyoRegexp == null)
            {
                // Sentences consisting only of ASCII letters, digits and underscores (including
                // empty ones) match this pattern and are discarded by _Sanitize.
                this.opt.notBunsyoRegexp = "^[_0-9a-zA-Z]*$";
            }
        }

        /// <summary>オプションファイルの書き込み</summary>
        private void _SaveOption()
        {
            FileInfo fi = new FileInfo(Application.StartupPath + "\\" + appname + ".opt");
            FileStream fs = null;
            // Records whether the trace window is open so the next start reopens it; frmTrace must
            // already exist, which FrmMain_Load guarantees.
            opt.isTraceWnd = this.frmTrace.Visible;
            try
            {
                // FileMode.Create truncates an existing file, so a failed serialization can leave
                // a partial file behind; on the next start that file is reported as a read error
                // and defaults are used.
                fs = fi.Open(FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                System.Xml.Serialization.XmlSerializer xsr = new System.Xml.Serialization.XmlSerializer(typeof(Option));
                xsr.Serialize(fs, opt);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "オプション書き込みに失敗しました：" + ex.Message, "エラー");
            }
            finally
            {
                if (fs != null) fs.Close();
            }
        }

        #endregion オプション

        #region コンポーネント動作イベント

        /// <summary>
        /// Runs every minute but skips while either worker is busy, so their progress or result
        /// text is not overwritten by the count.
        /// </summary>
        private void tmrCount_Tick(object sender, EventArgs e)
        {
            //学習/発話中は中断
            if (bgwDenpa.IsBusy || bgwGakusyu.IsBusy) return;
            _ResetOutput();
        }

        #endregion コンポーネント動作イベント

        #region 右クリックメニュー

        private void notifyIcon_DoubleClick(object sender, EventArgs e)
        {
            _IFDokudenpa1();
        }

        private void cmenuExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void cmenuFromText_Click(object sender, EventArgs e)
        {
            _IFFromText();
        }

        private void cMenuFromFile_Click(object sender, EventArgs e)
        {
            _IFFromFile();
        }

        private void cmenuDokudenpa1_Click(object sender, EventArgs e)
        {
            _IFDokudenpa1();
        }

        private void cmenuSmallDB_Click(object sender, EventArgs e)
        {
            _IFSmallDB();
        }

        private void cmenuAnalyze_Click(object sender, EventArgs e)
        {
            _IFAnalyzeDB();
        }

        private void cMenuFromURL_Click(object sender, EventArgs e)
        {
            _IFFromURL();
        }

        /// <summary>
        /// The command form is created once, given this form's handle, and then reused; closing it
        /// only hides it if Visible becomes false.
        /// </summary>
        private void cmenuCommandLine_Click(object sender, EventArgs e)
        {
            if (this.frmCommand == null)
            {
                this.frmCommand = new FrmCommand();
                this.frmCommand.hwndMainFrm = this.Handle;
            }
            if (!this.frmCommand.Visible)
            {
                this.frmCommand.Show();
            }
        }

        private void cmenuTrace_Click(object sender, EventArgs e)
        {
            _ShowTraceWnd();
        }

        private void cmenuAbout_Click(object sender, EventArgs e)
        {
            // Calls _GetTangoCount, so this shows the current number of rows in tangotbl.
            string message = "毒電波 version " + Application.ProductVersion + "\r\nCreated by 霧島工房 [単語数:" + _GetTangoCount() + "]";
            MessageBox.Show(message, "このプログラムについて...", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        #endregion 右クリックメニュー

        #region どくでんぱ

        /// <summary>
        /// The random keyword is fetched before the busy check. A per-run completion handler is
        /// attached just before starting, because DoCommand attaches a different handler to the
        /// same worker and each run must report through the one that started it.
        /// </summary>
        private void _IFDokudenpa1()
        {
            string kwd = _GetRandomTango();
            if (kwd == null || kwd == "")
            {
                _Output("単語がありませんでした");
                return;
            }
            if (bgwDenpa.IsBusy)
            {
                _Output("今考えてるのでちょっと待ってください。");
                return;
            }
            this.bgwDenpa.RunWorkerCompleted += bgwDenpa_RunWorkerCompleted_IFDokudenpa1;
            CreateDenpaArgument argument = new CreateDenpaArgument();
            argument.keyword = kwd;
            this.bgwDenpa.RunWorkerAsync(argument);
        }

        /// <summary>
        /// The handler detaches itself first, so it handles exactly one run. Only an empty result
        /// is suppressed; a "none" result from _CreateDenpa is still shown in the balloon.
        /// </summary>
        private void bgwDenpa_RunWorkerCompleted_IFDokudenpa1(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            this.bgwDenpa.RunWorkerCompleted -= bgwDenpa_RunWorkerCompleted_IFDokudenpa1;
            CreateDenpaArgument result = (CreateDenpaArgument)e.Result;
            if (result.result != "")
            {
                _showBalloon(result.result);
            }
        }

        #endregion どくでんぱ

        #region 学習

        private void _IFFromText()
        {
            FrmText f = new FrmText();
            DialogResult dlgres = f.ShowDialog(this);
            // Cancelling the dialog queues nothing.
            if (dlgres != DialogResult.OK) return;
            string text = f.txtMain.Text;
            _Output("学習中...");
            _Gakusyu(text);
        }

        /// <summary>
        /// Files are read one after another on the UI thread; DoEvents between them lets the tray
        /// UI respond. Each text is only queued here, and the learning itself runs on bgwGakusyu.
        /// </summary>
        private void _IFFromFile()
        {
            DialogResult dlgres = this.ofdGakusyu.ShowDialog();
            if (dlgres != DialogResult.OK) return;
            string[] files = this.ofdGakusyu.FileNames;
            foreach (string fi in files)
            {
                Application.DoEvents();
                _GakusyuFromFile(fi);
            }
        }

        private void _IFSmallDB()
        {
            _Output("DBを切り詰め中...");
            _SmallingDB();
            _ResetOutput();
        }

        private void _IFFromURL()
        {
            FrmText f = new FrmText();
            f.MultiLine = false;
            // The download in _GakusyuFromURL runs synchronously on the UI thread, so the tray
            // stays unresponsive until the response arrives or the 10-second request timeout
            // expires.
            DialogResult dlgres = f.ShowDialog();
            if (dlgres != DialogResult.OK) return;
            string text = f.txtMain.Text;
            _Output(text + "から取得中...");
            _GakusyuFromURL(text);
        }

        private void _IFAnalyzeDB()
        {
            _Output("DBを整理中...");
            _AnalyzeDB();
            _ResetOutput();
        }

        /// <summary>
        /// Runs on the UI thread after the worker leaves its loop. If text was queued after the
        /// worker's last empty check (so _Gakusyu saw it still busy and did not start it), the
        /// worker is restarted here; otherwise the count is shown again.
        /// </summary>
        private void bgwGakusyu_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            lock (this.gakusyulist)
            {
                if (this.gakusyulist.Count == 0)
                {
                    _ResetOutput();
                }
                else
                {
                    bgwGakusyu.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// ReportProgress is called right after a text is dequeued, so the number shown excludes
        /// the text now being learned: with 3 queued, the first report shows 2.
        /// </summary>
        private void bgwGakusyu_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            lock (this.gakusyulist)
            {
                _Output("学習中...残り" + this.gakusyulist.Count);
            }
        }
        #endregion 学習

        #region 出力

        /// <summary>すべての出力はここを通す</summary>
        private void _Output(string text)
        {
            // The tray tooltip and trace always get the text; the balloon appears only when
            // isBalloonHint is set.
            if (this.opt.isBalloonHint)
            {
                _showBalloon(text);
            }
            _setNotifyIcon(text);
            _Trace(text);
        }

        private void _setNotifyIcon(string text)
        {
            if (text == null || text.Length == 0) return;
            // Truncated to 60 characters to stay within the length NotifyIcon.Text accepts.
            if (text.Length > 60) text = text.Substring(0, 60);
            this.notifyIcon.Text = text;
        }

        private void _showBalloon(string text)
        {
            if (text == null || text.Length == 0) return;
            this.notifyIcon.ShowBalloonTip(1000, "どくでんぱ。", text, ToolTipIcon.None);
        }

        private void _ResetOutput()
        {
            _Output("単語数 - " + _GetTangoCount());
        }
        #endregion 出力

        #region 毒電波

        /// <summary>
        /// Repeats whole passes over the prefix list until a pass changes nothing, so stacked
        /// prefixes are all removed. For example, text starting with "だけから": one pass strips "だけ",
        /// and the later "から" entry in the same pass strips the rest; the next pass sees no change
        /// and stops. It is used only when Mecab is off.
        /// </summary>
        private string _CleanUp(string text)
        {
            string before = null;
            string after = text;

            do
            {
                before = after;
                for (int i = 0; i < zyoshies.Length; i++)
                {
                    if (after.StartsWith(zyoshies[i]))
                    {
                        after = after.Substring(zyoshies[i].Length);
                    }
                }
            }
            while (before != after);
            return after;
        }

        /// <summary>.dbファイルから単語をランダムで取得してくる</summary>
        private string _GetRandomTango()
        {
            // Picks a row uniformly. With n rows, Next(n) gives 0..n-1; the +1 and -1 cancel,
            // leaving an OFFSET in the same range. The first query turns that offset into a ROWID
            // and the second reads main for it.
            int tangosuu = _GetTangoCount();
            Random rnd = new Random();
            // With an empty table, Next(0) returns 0 and OFFSET 0 finds no row, so _ExecuteInt
            // yields 0. The following lookup for ROWID 0 returns no row, ExecuteScalar gives null,
            // and callers treat null as "no word".
            int rndnum = rnd.Next(tangosuu) + 1;
            _SetCommand(this.defaultdbcmd, "SELECT ROWID FROM tangotbl LIMIT 1 OFFSET @p0;", rndnum - 1);
            rndnum = _ExecuteInt(this.defaultdbcmd);
            this.defaultdbcmd.CommandText = "SELECT main FROM tangotbl WHERE ROWID=" + rndnum + ";";
            return (string)this.defaultdbcmd.ExecuteScalar();
        }
        #endregion 毒電波

        #region 学習
        private void _GakusyuFromFile(string file)
        {
            FileInfo fi = new FileInfo(file);
            if (!fi.Exists) return;
            // File content is always decoded as Shift-JIS, unlike URLs, whose encoding is detected
            // by _GetCode. A missing file is skipped without any message.
            StreamReader sr = new StreamReader(fi.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite), System.Text.Encoding.GetEncoding("Shift-JIS"));
            string data = sr.ReadToEnd();
            sr.Close();
            _Gakusyu(data);
        }

        private void _GakusyuFromURL(string url)
        {
            byte[] data;
            BinaryReader br = null;
            MemoryStream ms = new MemoryStream();
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 10000;
                req.UserAgent = "Dokudenpa/" + Application.ProductVersion;

                HttpWebResponse ret = (HttpWebResponse)req.GetResponse();
                br = new BinaryReader(ret.GetResponseStream());
                // BinaryReader.ReadBytes returns an empty array only at end of stream, which ends
                // the loop; each chunk holds up to 1024 bytes.
                while (true)
                {
                    data = br.ReadBytes(1024);
                    if (data.Length == 0) break;
                    ms.Write(data, 0, data.Length);
                }
            }
            catch (Exception e)
            {
                // Any failure in the request or the download is reported and nothing is queued.
                _Output("読み込みに失敗しました[" + url + "]：" + e.Message);
                return;
            }
            finally
            {
                if (br != null) br.Close();
            }

            byte[] bytes = ms.ToArray();
            // _GetCode returns null when no encoding wins clearly, and UTF-8 is then assumed.
            Encoding enc = _GetCode(bytes);
            if (enc == null) enc = Encoding.UTF8;
            _Gakusyu(enc.GetString(bytes));
        }

        private void _AnalyzeDB()
        {
            this.defaultdbcmd.CommandText = "ANALYZE;";
            this.defaultdbcmd.ExecuteNonQuery();
        }

        /// <summary>
        /// 最小の出現回数の単語を削る
        /// </summary>
        private void _SmallingDB()
        {
            this.defaultdbcmd.CommandText = "SELECT MIN(count) FROM tangotbl;";
            int min = _ExecuteInt(this.defaultdbcmd);
            this.defaultdbcmd.CommandText = "DELETE FROM tangotbl WHERE count=" + min + ";";
            this.defaultdbcmd.ExecuteNonQuery();
            this.defaultdbcmd.CommandText = "VACUUM;";
            this.defaultdbcmd.ExecuteNonQuery();
            _AnalyzeDB();
        }

        /// <summary>別スレッドがあればそこに学習データを積んどく</summary>
        private void _Gakusyu(string text)
        {
            if (this.gakusyulist == null) this.gakusyulist = new List<string>();
            lock (this.gakusyulist)
            {
                this.gakusyulist.Add(text);
                //学習スレッドが動いていなければ起動
                if (!this.bgwGakusyu.IsBusy)
                {
                    bgwGakusyu.RunWorkerAsync();
                }
            }
        }

        private void bgwGakusyu_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            _GakusyuWorker();
        }

        /// <summary>
        /// Runs on the worker thread with its own connection, which is closed in finally even on
        /// error. Each dequeued text is learned inside one BEGIN/COMMIT transaction. A mode item
        /// sets the mode for the following sentences of the same text only, since mode resets to ""
        /// for every text. The loop ends when the queue is empty or cancellation is pending.
        /// </summary>
        private void _GakusyuWorker()
        {
            Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;//こいつの優先度をさげてみる
            string wrk = "";
            // DBのコネクション取得
            IDbCommand cmd = _InitDataBase(this.opt.databasename);
            try
            {
                do
                {
                    //1テキスト処理して、あったら増やして、なかったらinsert
                    //setup
                    lock (this.gakusyulist)
                    {
                        // Breaking here also releases the lock, because it leaves the lock block.
                        if (gakusyulist.Count == 0) break;
                        wrk = gakusyulist[0];
                        gakusyulist.RemoveAt(0);
                        bgwGakusyu.ReportProgress(0);
                    }
                    // Checked after the dequeue, so on cancellation the text just removed is
                    // dropped without being learned.
                    if (bgwGakusyu.CancellationPending) break;
                    cmd.CommandText = "BEGIN TRANSACTION;";
                    cmd.ExecuteNonQuery();
                    GakusyuInput[] inputs = _Sanitize(wrk);

                    string mode = "";
                    for (int k = 0; k < inputs.Length; k++)
                    {
                        if (inputs[k].type == GakusyuInputType.MODE)
                        {
                            mode = inputs[k].text;
                            if (this.frmTrace.Visible) _Trace("mode:" + mode);
                        }
                        else
                        {
                            //main start
                            string[] words = _Wakati(inputs[k].text);
                            // The trace line is assembled only while the trace window is visible,
                            // keeping learning cheap otherwise.
                            StringBuilder sb = new StringBuilder();
                            if (this.frmTrace.Visible) sb.Append('>');
                            for (int i = 0; i < words.Length; i++)
                            {
                                string pre, post;
                                string main = words[i];
                                if (this.frmTrace.Visible)
                                {
                                    sb.Append(main);
                                    sb.Append('|');
                                }
                                // Each word is stored with its neighbours, using "" at sentence
                                // edges. For words [A, B, C] the triples are ("", A, B), (A, B, C)
                                // and (B, C, ""). These "" edges are what later ends a chain in
                                // _Rensa.
                                if (i == 0)
                                {
                                    pre = "";
                                }
                                else
                                {
                                    pre = words[i - 1];
                                }
                                if (i == words.Length - 1)
                                {
                                    post = "";
                                }
                                else
                                {
                                    post = words[i + 1];
                                }
                                //DBに問い合わせて、あったら＋１、なけりゃ作る
                                _InsertOrCountUp(pre, main, post, mode, cmd);
                            }
                            if (this.frmTrace.Visible) _Trace(sb.ToString());
                            //main end
                        }
                    }
                    // Committing per text keeps a partly learned text from being visible to other
                    // connections, and keeps earlier texts saved if a later one fails.
                    cmd.CommandText = "COMMIT TRANSACTION;";
                    cmd.ExecuteNonQuery();
                } while (true);
            }
            finally
            {
                cmd.Connection.Close();
            }
        }

        /// <summary>DBに登録されてる単語数を取得</summary>
        /// <returns>単語数</returns>
        private int _GetTangoCount()
        {
            if (this.defaultdbcmd == null) return 0;
            this.defaultdbcmd.CommandText = "SELECT COUNT(*) FROM tangotbl;";
            return _ExecuteInt(this.defaultdbcmd);
        }

        #endregion 学習

        #region Denpa

        /// <summary>
        /// Uses opt.mode as it stands when the run starts. It returns a new argument object that
        /// copies the caller's hwnd, keyword and message alongside the result, so the completion
        /// handlers can reply to the right window.
        /// </summary>
        private void bgwDenpa_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            CreateDenpaArgument arg = (CreateDenpaArgument)e.Argument;

            string rval = _CreateDenpa(arg.keyword, opt.mode);

            CreateDenpaArgument argr = new CreateDenpaArgument();
            argr.hwnd = arg.hwnd;
            argr.keyword = arg.keyword;
            argr.message = arg.message;
            argr.result = rval;
            e.Result = argr;
        }

        /// <summary>毒電波マシン</summary>
        private string _CreateDenpa(string keyword, string mode)
        {
            Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;//こいつの優先度をさげてみる

            StringBuilder sb = new StringBuilder();
            this.looplist = new List<string>();
            string argorigin = keyword;

            _Rensa(true, sb, ref keyword, true, mode);
            _Rensa(false, sb, ref keyword, false, mode);

            if (sb.Length == 0) return "none";
            string ret = sb.ToString();
            // Removes separators left at the front by the backward chain and trailing commas left
            // by the forward chain.
            ret = ret.TrimStart(new char[] { '、', '・', '－', 'ー' });
            ret = ret.TrimEnd(new char[] { '、' });

            if (!this.opt.isMecabUse)
            {
                ret = _CleanUp(ret);
            }
            if (ret == argorigin)
            {
                return "none";
            }
            Random rnd = new Random();
            ret += opt.lineend[rnd.Next(opt.lineend.Length)];
            if (ret.Length == 0) return "none";
            return ret;
        }

        /// <summary>連鎖をどんどん発生させる</summary>
        /// <param name="isPre">前に調べるか？</param>
        private void _Rensa(bool isPre, StringBuilder sb, ref string kwd, bool isFirst, string mode)
        {
            string ret;
            // DBのコネクション取得（別スレッド実行のため、DBへのコネクションは共有しないこと）
            IDbCommand cmd = _InitDataBase(this.opt.databasename);
            string prevkwd = null;
            string firstkwd = null;

            do
            {
                if (this.bgwDenpa.CancellationPending) break;// CancelAsyncを発行された
                ret = _GetRensa(ref kwd, prevkwd, isPre, false, cmd, mode);
                if (isPre)
                {
                    if (isFirst)
                    {
                        // On the first backward step the keyword itself goes into the text, using
                        // the main value _GetRensa just read, so it sits between the backward and
                        // forward chains.
                        sb.Append(kwd);
                        firstkwd = kwd;
                        looplist.Add(kwd);
                    }
                }
                // An empty neighbour means either no matching row or a row stored at a sentence
                // edge, so the chain has reached a natural start or end.
                if (ret == "") break;　//発生しなかった

                if (isPre)
                {
                    sb.Insert(0, ret);
                }
                else
                {
                    sb.Append(ret);
                }
                if (this.frmTrace.Visible) _Trace("<<" + sb.ToString());
                // The length is checked after appending, so the text can exceed maxlength by one
                // word.
                if (sb.Length > this.opt.maxlength) break; //文字数オーバー
                isFirst = false;
                prevkwd = kwd;
                kwd = ret;
            } while (true);
            // Restores the starting keyword so the forward pass begins where the backward pass
            // began; in the forward pass firstkwd stays null.
            kwd = firstkwd;

            cmd.Connection.Close();
        }

        /// <summary>DBから調べる 返し値はstringが毒電波　refのkeywordはtext</summary>
        private string _GetRensa(ref string keyword, string keyword2, bool isPre, bool like, IDbCommand cmd, string mode)
        {
            string wherestr;
            if (keyword2 == null || keyword2 == "")
            {
                //次の単語がなかったら
                if (like)
                {
                    wherestr = " WHERE main like '%' || @p0 || '%'";
                }
                else
                {
                    wherestr = " WHERE main = @p0";
                }
            }
            else
            {
                if (!isPre)
                {
                    //次の単語があったら
                    if (like)
                    {
                        wherestr = " WHERE main like '%' || @p0 || '%' AND pre like '%' || @p1";
                    }
                    else
                    {
                        // In the forward direction the context word was the one before main, so it
                        // is matched against pre; in the backward direction below, it is matched
                        // against post.
                        wherestr = " WHERE main = @p0 AND pre = @p1";
                    }
                }
                else
                {
                    //次の単語があったら
                    if (like)
                    {
                        wherestr = " WHERE main like '%' || @p0 || '%' AND post like '%' || @p1 || '%'";
                    }
                    else
                    {
                        wherestr = " WHERE main = @p0 AND post = @p1";
                    }
                }
            }
            if (mode != null && mode.Length != 0)
            {
                // The mode filter here is a substring LIKE match, whereas _InsertOrCountUp
                // compares mode exactly.
                wherestr += " AND mode like '%' || @p2 || '%'";
            }
            // The same three parameters are bound for every WHERE variant. _SetCommand turns a
            // null context word or mode into "".
            _SetCommand(cmd, "SELECT SUM(count) FROM tangotbl" + wherestr + ";", keyword, keyword2, mode);
            int countsum = _ExecuteInt(cmd);
            int rndnum = rand.Next(countsum);

            _SetCommand(cmd, "SELECT main,pre,post,count FROM tangotbl" + wherestr + " ORDER BY count DESC;", keyword, keyword2, mode);
            IDataReader idr = cmd.ExecuteReader();
            int scount = 0;

            string pre = "";
            string post = "";
            string main = "";
            while (idr.Read())
            {
                main = (string)idr[0];
                pre = (string)idr[1];
                post = (string)idr[2];
                // SQLite integer columns come back as 64-bit values; a row whose count is null
                // adds nothing to the running sum.
                long? count = (long?)idr[3];
                int icount = 0;
                if (count.HasValue) icount = (int)count.Value;
                scount += icount;
                if (scount > rndnum) break;
            }
            idr.Close();
            keyword = main;
            if (isPre) return pre;　//前に単語を
            return post; //後に単語をくっつけました
        }
        #endregion Denpa

        #region sqlite

        /// <summary>
        /// Reads the first column of the first row. No row (null) or SQL NULL, for example SUM or
        /// MIN over no rows, gives 0. Otherwise the value is unboxed as long, since SQLite integers
        /// arrive as Int64, and narrowed to int.
        /// </summary>
        private int _ExecuteInt(IDbCommand command)
        {
            object countobj = command.ExecuteScalar();
            int count;
            if (countobj == null || countobj == DBNull.Value)
            {
                count = 0;
            }
            else
            {
                count = (int)(long)countobj;
            }
            return count;
        }

        /// <summary>コマンド文字列とパラメータ(@p0, @p1, ...)を設定する</summary>
        private void _SetCommand(IDbCommand command, string sql, params object[] values)
        {
            // Clearing is required because callers reuse one command object for many statements.
            command.Parameters.Clear();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                IDbDataParameter param = command.CreateParameter();
                param.ParameterName = "@p" + i;
                // Null becomes "", so a null context word compares equal to the "" stored at
                // sentence edges.
                param.Value = values[i] ?? "";
                command.Parameters.Add(param);
            }
        }

        /// <summary>dbファイルに対しコネクションをOpen状態で返す</summary>
        /// <param name="dbname">データベースファイルのパス</param>
        private IDbCommand _InitDataBase(string dbname)
        {
            // if DB file does not exist, create it.
            var fullPath = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, dbname);

            _CreateDataBaseIfNotExist(fullPath);
            IDbConnection dbcon = new SQLiteConnection("Data Source=" + fullPath + ";Synchronous=Off");
            IDbCommand dbcmd = dbcon.CreateCommand();
            dbcon.Open();
            dbcmd.CommandTimeout = 120;
            return dbcmd;
        }

        /// <summary>単語が登録済みならカウントアップ、未登録なら登録</summary>
        private void _InsertOrCountUp(string pre, string main, string post, string mode, IDbCommand cmd)
        {
            if (main == null || main.Length == 0) return;
            if ((pre == null || pre.Length == 0)
                && (post == null || post.Length == 0))
            {
                return;
            }

            if (mode != null && mode.Length != 0)
            {
                _SetCommand(cmd, "SELECT count,rowid FROM tangotbl WHERE pre=@p0 AND main=@p1 AND post=@p2 AND mode=@p3;", pre, main, post, mode);
            }
            else
            {
                _SetCommand(cmd, "SELECT count,rowid FROM tangotbl WHERE pre=@p0 AND main=@p1 AND post=@p2;", pre, main, post);
            }
            IDataReader idr = cmd.ExecuteReader();

            int count = 0;
            if (!idr.Read())
            {
                // The reader has to be closed before the same command runs the INSERT or UPDATE.
                idr.Close();
                if (mode != null && mode.Length != 0)
                {
                    // VALUES follows the table's column order (main, pre, post, mode, count),
                    // which differs from the pre, main, post order of the SELECT above.
                    _SetCommand(cmd, "INSERT INTO tangotbl VALUES(@p0,@p1,@p2,@p3,1);", main, pre, post, mode);
                }
                else
                {
                    _SetCommand(cmd, "INSERT INTO tangotbl VALUES(@p0,@p1,@p2,'',1);", main, pre, post);
                }
                cmd.ExecuteNonQuery();
                return;
            }
            else
            {
                long? obj = (long?)idr[0];
                long? robj = (long?)idr[1];
                if (obj.HasValue)
                {
                    count = (int)obj.Value;
                }
                count++;
                idr.Close();
                _SetCommand(cmd, "UPDATE tangotbl SET count=@p0 WHERE rowid=@p1;", count, robj);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>ファイルがなかったら作る</summary>
        private void _CreateDataBaseIfNotExist(string dbname)
        {
            // The table and index are created only when the file itself is absent.
            if (File.Exists(dbname))
            {
                return;
            }

            SQLiteConnection.CreateFile(dbname);
            IDbConnection dbcon = new SQLiteConnection("Data Source=" + dbname);
            IDbCommand cmd = dbcon.CreateCommand();
            dbcon.Open();
            cmd.CommandText = "create table tangotbl (main\ttext,pre\ttext,post\ttext,mode\ttext,count\tinteger);";
            cmd.ExecuteNonQuery();
            // One index covers all five columns in this order, matching the main/pre/post lookups
            // in _GetRensa and _InsertOrCountUp.
            cmd.CommandText = "create index idx_tangotbl on tangotbl (main,pre,post,mode,count);";
            cmd.ExecuteNonQuery();
            dbcon.Close();
        }

        #endregion sqlite

        #region 文章解析部

        /// <summary>かな漢字カタカナごとに区切る</summary>
        private string[] _Wakati(string input)
        {
            string[] words;
            if (this.opt.isMecabUse)
            {
                try
                {
                    if (this.mecab == null)
                    {
                        this.mecab = new Mecab("--rcfile=./mecabdic/dicrc --dicdir=./mecabdic -Owakati");
                    }
                    string outstr = null;
                    lock (this.mecab)
                    {
                        outstr = this.mecab.Parse(input);
                        if (outstr == null)
                        {
                            return new string[] { "" };
                        }
                    }
                    words = outstr.Split(mecab_split, StringSplitOptions.RemoveEmptyEntries);
                }
                catch (Exception e)
                {
                    _Output("Mecabでエラー発生：" + e.Message);
                    words = new string[] { "" };
                }
            }
            else
            {
                return _Wakati_Simple(input);
            }
            return words;
        }

        /// <summary>かな漢字カタカナごとに区切る</summary>
        private string[] _Wakati_Simple(string input)
        {
            if (input == "")
            {
                return new string[] { "" };
            }

            MOJITYPE mt = _GetMojiType(input[0]);

            List<string> outputs = new List<string>();

            StringBuilder restsb = new StringBuilder(input);
            StringBuilder sb = new StringBuilder();
            while (restsb.Length > 0)
            {
                //文末詞かどうかを調べるよー
                foreach (string zyoshi in zyoshies)
                {
                    if (restsb.ToString().StartsWith(zyoshi))
                    {
                        //文末詞じゃねっ！
                        outputs.Add(sb.ToString());
                        sb.Remove(0, sb.Length);
                        //文末詞出すよー
                        outputs.Add(zyoshi);
                        restsb.Remove(0, zyoshi.Length);
                        if (restsb.Length <= 0) break;
                        mt = _GetMojiType(restsb[0]);
                        _checkPost(outputs, restsb);
                        break;
                    }
                }

                //文末詞じゃなかった場合、分割ごじゃるよ～～～
                if (restsb.Length > 0)
                {
                    MOJITYPE now = _GetMojiType(restsb[0]);
                    if (now != mt)
                    {
                        if ((mt != MOJITYPE.KANJI || now != MOJITYPE.HIRAGANA)
                            && (mt != MOJITYPE.SPECIAL_PRE && now != MOJITYPE.SPECIAL_POST && mt != MOJITYPE.SPECIAL && now != MOJITYPE.SPECIAL)
                            )
                        {
                            outputs.Add(sb.ToString());
                            sb.Remove(0, sb.Length);
                            _checkPost(outputs, restsb);
                        }
                    }
                    else
                    {
                        sb.Append(restsb[0]);
                        restsb.Remove(0, 1);
                    }
                    mt = now;
                }
            }

            // Repeats _checkPost until the remaining buffer stops shrinking, so a run of closing
            // marks is moved onto the previous token one character at a time.
            int prevlength = 0;
            int length = sb.Length;
            do
            {
                prevlength = length;
                _checkPost(outputs, sb);
                length = sb.Length;
            }
            while (prevlength != length);

            outputs.Add(sb.ToString());
            // Removes empty tokens left by the flushes; i is stepped back so the element shifted
            // into place is checked too.
            for (int i = 0; i < outputs.Count; i++)
            {
                if (i < outputs.Count && outputs[i].Length == 0)
                {
                    outputs.RemoveAt(i);
                    i--;
                }
            }
            return outputs.ToArray();
        }

        /// <summary>次の文字が文末単語かどうかを判断しフィードバックしてくれるー//</summary>
        private void _checkPost(List<string> outputs, StringBuilder sb)
        {
            if (sb.Length > 0 && outputs.Count != 0)
            {
                MOJITYPE postcheck = _GetMojiType(sb[0]);
                if (postcheck == MOJITYPE.SPECIAL_POST || postcheck == MOJITYPE.SPECIAL)
                {
                    outputs[outputs.Count - 1] += sb[0];
                    sb.Remove(0, 1);
                }
            }
        }

        /// <summary>ひらがなかカナか漢字か轟かすとか</summary>
        private MOJITYPE _GetMojiType(char c)
        {
            if (c == 0x30FB)
            {
                return MOJITYPE.SPECIAL;
            }
            if ("ー）」』】".IndexOf(c) != -1)
            {
                return MOJITYPE.SPECIAL_POST;
            }
            if ("（「『【".IndexOf(c) != -1)
            {
                return MOJITYPE.SPECIAL_PRE;
            }

            if (c >= 0x3040 && c <= 0x309F)
            {
                return MOJITYPE.HIRAGANA;
            }
            if (c >= 0x30A0 && c <= 0x30FF)
            {
                return MOJITYPE.KATAKANA;
            }
            if (c >= 0x4E00 && c <= 0x9FFF)
            {
                return MOJITYPE.KANJI;
            }
            return MOJITYPE.ETC;
        }

        /// <summary>
        /// Deletes the deleteRegexp matches first, then turns each bunsyoRegexp match into a MODE
        /// item (trimmed) or a SENTENCE item. Sentences that are empty or match notBunsyoRegexp are
        /// dropped. With the defaults, "(test)こんにちは、世界abc" gives MODE "test" and SENTENCE
        /// "こんにちは、世界abc", while a lone "abc" gives nothing. The result is never empty, which lets
        /// DoCommand read element [0] directly.
        /// </summary>
        private GakusyuInput[] _Sanitize(string input)
        {
            if (this.beforedelete == null)
            {
                this.beforedelete = new Regex(this.opt.deleteRegexp);
            }
            if (this.tango == null)
            {
                this.tango = new Regex(this.opt.bunsyoRegexp);
            }
            if (this.deletetango == null)
            {
                this.deletetango = new Regex(this.opt.notBunsyoRegexp);
            }
            input = beforedelete.Replace(input, "");

            MatchCollection res = this.tango.Matches(input);
            List<GakusyuInput> inputs = new List<GakusyuInput>();

            foreach (Match m in res)
            {
                GakusyuInput gi = new GakusyuInput();
                string mode = m.Groups["mode"].Value;
                string sentence = m.Groups["sentence"].Value;
                if (mode.Length != 0)
                {
                    gi.type = GakusyuInputType.MODE;
                    gi.text = mode.Trim();
                    inputs.Add(gi);
                }
                else
                {
                    if (sentence.Length != 0 && !this.deletetango.IsMatch(sentence))
                    {
                        gi.type = GakusyuInputType.SENTENCE;
                        gi.text = sentence;
                        inputs.Add(gi);
                    }
                }
            }
            if (inputs.Count == 0)
            {
                GakusyuInput gi = new GakusyuInput();
                gi.text = "";
                gi.type = GakusyuInputType.SENTENCE;
                inputs.Add(gi);
            }
            return inputs.ToArray();
        }

        /// <summary>
        /// Categories returned by _GetMojiType; _Wakati_Simple compares them to decide where tokens
        /// break.
        /// </summary>
        public enum MOJITYPE
        {
            NONE = 0,
            ETC = 1,
            HIRAGANA = 2,
            KATAKANA = 3,
            KANJI = 4,
            SPECIAL = 5,
            SPECIAL_PRE = 6,
            SPECIAL_POST = 7
        }

        /// <summary>
        /// Guesses a text encoding from raw bytes. Any byte in 0–6, 127 or 255 ends the search:
        /// UTF-16 (Encoding.Unicode) if some zero byte follows a byte up to 127, otherwise null.
        /// Next, an escape byte followed by one of the recognized sequences gives code page 50220.
        /// Otherwise Shift-JIS, EUC-JP and UTF-8 pairs or triples are scored. Bytes 227, 129, 130
        /// score 3 for UTF-8, 2 for Shift-JIS and 0 for EUC, so UTF-8 is returned. A tie for the
        /// top score returns null.
        /// </summary>
        public static Encoding _GetCode(byte[] byts)
        {
            int length = byts.Length;
            int controlCount = 0;
            int nullCount = 0;
            int sjisScore = 0;
            int eucScore = 0;
            int utf8Score = 0;
            for (int i = 0; i < length; i++)
            {
                if (byts[i] <= 6 || byts[i] == 127 || byts[i] == 255)
                {
                    controlCount++;
                    // A zero counts only if it is not the first or last byte and the byte before
                    // it is at most 127, as ASCII text in UTF-16 would produce.
                    if (length - 1 > i && byts[i] == 0 && i > 0 && byts[i - 1] <= 127)
                    {
                        nullCount++;
                    }
                }
            }
            if (controlCount > 0)
            {
                if (nullCount > 0)
                {
                    return Encoding.Unicode;
                }
                return null;
            }
            for (int i = 0; i < length - 1; i++)
            {
                byte b0 = byts[i];
                byte b = byts[i + 1];
                if (b0 == 27)
                {
                    if (b >= 128)
                    {
                        // An escape followed by a byte of 128 or more returns ASCII and stops
                        // checking.
                        return Encoding.ASCII;
                    }
                    if (length - 2 > i && b == 36 && byts[i + 2] == 64)
                    {
                        return Encoding.GetEncoding(50220);
                    }
                    if (length - 2 > i && b == 36 && byts[i + 2] == 66)
                    {
                        return Encoding.GetEncoding(50220);
                    }
                    if (length - 5 > i && b == 38 && byts[i + 2] == 64 && byts[i + 3] == 27 && byts[i + 4] == 36 && byts[i + 5] == 66)
                    {
                        return Encoding.GetEncoding(50220);
                    }
                    if (length - 3 > i && b == 36 && byts[i + 2] == 40 && byts[i + 3] == 68)
                    {
                        return Encoding.GetEncoding(50220);
                    }
                    if (length - 2 > i && b == 40 && (byts[i + 2] == 66 || byts[i + 2] == 74))
                    {
                        return Encoding.GetEncoding(50220);
                    }
                    if (length - 2 > i && b == 40 && byts[i + 2] == 73)
                    {
                        return Encoding.GetEncoding(50220);
                    }
                    continue;
                }
            }
            for (int i = 0; i < length - 1; i++)
            {
                byte b0 = byts[i];
                byte b = byts[i + 1];
                if ((b0 >= 129 && b0 <= 159 || b0 >= 224 && b0 <= 252) && ((b >= 64 && b <= 126) || (b >= 128 && b <= 252)))
                {
                    sjisScore += 2;
                    // After a match, the trailing byte is skipped so that it cannot start another
                    // pair.
                    i++;
                }
            }
            for (int i = 0; i < length - 1; i++)
            {
                byte b0 = byts[i];
                byte b = byts[i + 1];
                if ((b0 >= 161 && b0 <= 254 && b >= 161 && b <= 254) || (b0 == 142 && b >= 161 && b <= 223))
                {
                    eucScore += 2;
                    i++;
                    continue;
                }
                if (length - 2 > i && b0 == 142 && b >= 161 && b <= 254 && byts[i + 2] >= 161 && byts[i + 2] <= 254)
                {
                    eucScore += 3;
                    i += 2;
                    continue;
                }
            }
            for (int i = 0; i < length - 1; i++)
            {
                byte b0 = byts[i];
                byte b = byts[i + 1];
                if (b0 >= 192 && b0 <= 223 && b >= 128 && b <= 191)
                {
                    utf8Score += 2;
                    i++;
                    continue;
                }
                if (length - 2 > i && b0 >= 224 && b0 <= 239 && b >= 128 && b <= 191 && byts[i + 2] >= 128 && byts[i + 2] <= 191)
                {
                    utf8Score += 3;
                    i += 2;
                    continue;
                }
            }
            // Only a strictly highest score wins; equal scores, including all zero, fall through
            // to null.
            if (eucScore > sjisScore && eucScore > utf8Score)
            {
                return Encoding.GetEncoding(51932);
            }
            if (sjisScore > eucScore && sjisScore > utf8Score)
            {
                return Encoding.GetEncoding(932);
            }
            if (utf8Score > eucScore && utf8Score > sjisScore)
            {
                return Encoding.UTF8;
            }
            return null;
        }

        #endregion 文章解析部

        #region SSTP受け取り

        /// <summary>
        /// The whole message is read as ASCII, lowercased, with underscores turned into hyphens,
        /// and a "charset:" header line is looked for (it needs exactly one space after the colon).
        /// Headers are tried in the listed order, and a message without one is treated as UTF-8.
        /// </summary>
        private Encoding _GetSSTPCode(byte[] data)
        {
            string head = Encoding.ASCII.GetString(data);
            head = head.ToLower().Replace('_', '-');
            if (head.IndexOf("\ncharset: shift-jis") != -1) return Encoding.GetEncoding("shift-jis");
            if (head.IndexOf("\ncharset: euc-jp") != -1) return Encoding.GetEncoding("euc-jp");
            if (head.IndexOf("\ncharset: iso-2022-jp") != -1) return Encoding.GetEncoding("iso-2022-jp");
            if (head.IndexOf("\ncharset: utf-8") != -1) return Encoding.UTF8;
            return Encoding.UTF8;
        }

        /// <summary>受信したイベントを仕分けます</summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_COPYDATA)
            {
                COPYDATASTRUCT cds = (COPYDATASTRUCT)Marshal.PtrToStructure(m.LParam, typeof(COPYDATASTRUCT));
                if (cds.cbData > 0)
                {
                    byte[] buff = new byte[cds.cbData];
                    Marshal.Copy(cds.lpData, buff, 0, cds.cbData);

                    m.Result = (IntPtr)1;

                    Encoding encoding = _GetSSTPCode(buff);
                    string text = encoding.GetString(buff);
                    _Trace("Get SSTP Code=" + encoding.ToString() + "\r\n" + text);

                    if (text.StartsWith("NOTIFY"))
                    {
                        OnNOTIFYReceived(text);
                    }
                    return;
                }
                m.Result = (IntPtr)1;
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Header lines are split at their first colon, so values may contain colons, and a
        /// repeated name keeps its last value. Event and Reference0 are required, and Reference0
        /// holds the sender's window handle as an integer; a parse failure leaves it 0. Only the
        /// OnDokudenpaCommand event is dispatched; anything else gets an error reply.
        /// </summary>
        private void OnNOTIFYReceived(string text)
        {
            text = text.Replace("\r\n", "\n");

            string[] lines = text.Split('\n');
            Dictionary<string, string> prop = new Dictionary<string, string>();
            for (int i = 0; i < lines.Length; i++)
            {
                int ind = lines[i].IndexOf(':');
                if (ind == -1) continue;
                string name = lines[i].Substring(0, ind).Trim();
                string value = lines[i].Substring(ind + 1).Trim();
                prop[name] = value;
            }

            string data = "";

            if (!prop.ContainsKey("Event")) return;
            if (!prop.ContainsKey("Reference0")) return;
            int hwnd;
            int.TryParse(prop["Reference0"], out hwnd);

            // An absent or unrecognised Charset leaves the reply charset at 0.
            SSTPLib.SSTPCharset scode = 0;
            if (prop.ContainsKey("Charset"))
            {
                string str = prop["Charset"].ToLower();
                switch (str)
                {
                    case "utf-8":
                    case "utf_8":
                        scode = SSTPLib.SSTPCharset.UTF8;
                        break;
                    case "shift_jis":
                    case "shift-jis":
                        scode = SSTPLib.SSTPCharset.ShiftJIS;
                        break;
                    case "euc-jp":
                    case "euc_jp":
                        scode = SSTPLib.SSTPCharset.EUCJP;
                        break;
                    case "iso-2022-jp":
                    case "iso_2022_jp":
                        scode = SSTPLib.SSTPCharset.ISO2022JP;
                        break;
                    default:
                        scode = 0;
                        break;
                }
            }

            SSTPLib.SSTPMessage sm = new SSTPLib.SSTPMessage();
            sm.CharSet = scode;
            sm.HWnd = (int)this.Handle;
            sm.Method = SSTPLib.SSTPMethod.Send;
            sm.References = null;
            data = prop["Event"];
            if (data == "OnDokudenpaCommand")
            {
                if (!prop.ContainsKey("Reference1")) return;
                string command = prop["Reference1"];
                DoCommand(command, ref sm, (IntPtr)hwnd);
            }
            else
            {
                sm.Event = "OnDokudenpaError";
                sm.References = new string[] { "unknown event" };
            }
            // DoCommand leaves References null when no reply should be sent now, for example for
            // dokudenpa, which replies later from its completion handler. The reply is dropped if
            // the sender worker is still busy.
            if (sm.References != null)
            {
                SendMessageArgument argument = new SendMessageArgument();
                argument.message = sm;
                argument.hwnd = (IntPtr)hwnd;
                if (!this.bgwSendMessanger.IsBusy) this.bgwSendMessanger.RunWorkerAsync(argument);
            }
        }

        /// <summary>SSTPで受信されたコマンドを処理する</summary>
        /// <param name="command">SSTPで受信されたコマンド</param>
        private void DoCommand(string command, ref SSTPLib.SSTPMessage sm, IntPtr hwnd)
        {
            if (command == null || command.Length == 0)
            {
                sm.Event = "OnDokudenpaError";
                sm.References = new string[] { "no command" };
                return;
            }
            _Trace("Command:" + command);

            //直接SQLを書く
            if (command[0] == '@')
            {
                if (!this.opt.isSQLEnable)
                {
                    sm.Event = "OnDokudenpaError";
                    sm.References = new string[] { "permission denied" };
                    return;
                }
                IDbCommand cmd = null;
                List<string> resultData = new List<string>();

                try
                {
                    cmd = _InitDataBase(this.opt.databasename);
                    cmd.CommandText = command.Substring(1);
                    IDataReader dr = cmd.ExecuteReader();
                    int i = 0;
                    while (dr.Read())
                    {
                        // At most 100 rows are returned; each row's fields are joined with '|'.
                        if (i >= 100) break;
                        StringBuilder sb = new StringBuilder();
                        //1行ずつ結果を表示する
                        for (int j = 0; j < dr.FieldCount; j++)
                        {
                            sb.Append(dr[j].ToString());
                            sb.Append('|');
                        }
                        sb.Remove(sb.Length - 1, 1);
                        resultData.Add(sb.ToString());
                        i++;
                    }
                    dr.Close();

                }
                catch (Exception e)
                {
                    sm.Event = "OnDokudenpaError";
                    sm.References = new string[] { e.Message };
                    return;
                }
                finally
                {
                    if (cmd != null) cmd.Connection.Close();
                }
                sm.Event = "OnDokudenpaCommandResult";
                // The first reference is the number of result rows, so two rows give ["2", "a|b",
                // "c|d"].
                resultData.Insert(0, resultData.Count.ToString());
                sm.References = resultData.ToArray();
                return;
            }

            command = command.Trim();
            int spindex = command.IndexOfAny(new char[] { ' ', '\u3000' });
            string cmdopt, args;
            if (spindex == -1)
            {
                cmdopt = command.ToLower();
                args = "";
            }
            else
            {
                cmdopt = command.Substring(0, spindex).ToLower();
                args = command.Substring(spindex + 1).Trim();
            }

            switch (cmdopt)
            {
                // Close raises FormClosed, which stops the workers, saves the options and closes
                // the database.
                case "close":
                case "quit":
                    sm.References = null;
                    Close();
                    return;
                case "analyze":
                    sm.References = null;
                    _IFAnalyzeDB();
                    return;
                case "compact":
                    // Compact deletes rows, so it uses the same permission flag as raw SQL.
                    if (!this.opt.isSQLEnable)
                    {
                        sm.Event = "OnDokudenpaError";
                        sm.References = new string[] { "permission denied" };
                        return;
                    }
                    sm.References = null;
                    _IFSmallDB();
                    return;
                case "count":
                    sm.Event = "OnDokudenpaCommandResult";
                    int count = _GetTangoCount();
                    sm.References = new string[] { "1", count.ToString() };
                    return;
                case "dokudenpa":
                case "dokudenparandom":
                    //毒電波
                    sm.Event = "OnDokudenpaDokudenpaResult";
                    // Busy when a generation is already running, or when learning is running and
                    // isBusyOnGakusyu is set.
                    if (this.bgwDenpa.IsBusy || (opt.isBusyOnGakusyu && this.bgwGakusyu.IsBusy))
                    {
                        sm.References = new string[] { "busy" };
                        return;
                    }
                    // With no argument, a random stored word is used as the keyword.
                    // dokudenparandom instead sanitizes and tokenizes its argument and picks one
                    // token at random from the first sanitized item.
                    if (args == "")
                    {
                        args = _GetRandomTango();
                        if (args == null || args == "")
                        {
                            sm.References = new string[] { "none" };
                            return;
                        }
                    }
                    else if (cmdopt == "dokudenparandom")
                    {
                        GakusyuInput[] gis = this._Sanitize(args);
                        string[] words = this._Wakati(gis[0].text);
                        if (words == null || words.Length == 0)
                        {
                            sm.References = null;
                            return;
                        }
                        Random rnd = new Random();
                        args = words[rnd.Next(words.Length)];
                    }
                    // References stays null, so OnNOTIFYReceived sends nothing now;
                    // bgwDenpa_RunWorkerCompleted_Command sends the result once generation ends.
                    sm.References = null;
                    this.bgwDenpa.RunWorkerCompleted += bgwDenpa_RunWorkerCompleted_Command;

                    CreateDenpaArgument denpaargument = new CreateDenpaArgument();
                    denpaargument.hwnd = hwnd;
                    denpaargument.keyword = args;
                    denpaargument.message = sm;
                    this.bgwDenpa.RunWorkerAsync(denpaargument);
                    return;
                case "wakati":
                    sm.Event = "OnDokudenpaCommandResult";
                    {
                        GakusyuInput[] gis = this._Sanitize(args);
                        string[] words = this._Wakati(gis[0].text);
                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < words.Length; i++)
                        {
                            sb.Append(words[i]);
                            sb.Append('|');
                        }
                        if (sb.Length > 0) sb.Remove(sb.Length - 1, 1);
                        // Replies with a count of 1 and the tokens joined by '|'.
                        sm.References = new string[] { "1", sb.ToString() };
                    }
                    return;
                case "option":
                    sm.Event = "OnDokudenpaCommandResult";
                    // With no argument, the reply lists four settings behind a leading count of
                    // "4". Otherwise the argument must be name=value with exactly one '='.
                    if (args == "")
                    {
                        List<string> temp = new List<string>();
                        temp.Add("maxlength [" + this.opt.maxlength + "]");
                        temp.Add("lineend   [" + this.opt.lineend + "]");
                        temp.Add("balloon   [" + this.opt.isBalloonHint.ToString() + "]");
                        temp.Add("mode      [" + this.opt.mode + "]");
                        temp.Insert(0, temp.Count.ToString());
                        sm.References = temp.ToArray();
                        return;
                    }
                    else
                    {
                        string[] set = args.Split('=');
                        if (set.Length != 2)
                        {
                            sm.Event = "OnDokudenpaError";
                            sm.References = new string[] { "invalid option" };
                            return;
                        }
                        string target = set[0].ToLower().Trim();
                        string value = set[1].Trim();
                        switch (target)
                        {
                            case "maxlength":
                                int val = 0;
                                int.TryParse(value, out val);
                                // A value that is not a number, or that parses to 0, falls back to
                                // 100.
                                if (val == 0) val = 100;
                                sm.References = null;
                                this.opt.maxlength = val;
                                return;
                            case "lineend":
                                sm.References = null;
                                this.opt.lineend = value; //半角英数以外を認める
                                // _CheckOption restores the default when the new value is empty.
                                _CheckOption();
                                return;
                            case "balloon":
                                sm.References = null;
                                // The match is case-insensitive and exact; any value other than
                                // "true" turns balloons off.
                                if (value.ToLower() == "true")
                                {
                                    this.opt.isBalloonHint = true;
                                }
                                else
                                {
                                    this.opt.isBalloonHint = false;
                                }
                                return;
                            default:
                                sm.Event = "OnDokudenpaError";
                                sm.References = new string[] { "invalid option" };
                                return;
                        }
                    }
                case "gakusyufromfile":
                    sm.References = null;
                    // File and URL learning require isExternalFileEnable; an empty argument opens
                    // the same dialog as the menu item.
                    if (!this.opt.isExternalFileEnable)
                    {
                        sm.Event = "OnDokudenpaError";
                        sm.References = new string[] { "permission denied" };
                        return;
                    }
                    if (args == null || args == "")
                    {
                        this._IFFromFile();
                        return;
                    }
                    else
                    {
                        this._GakusyuFromFile(args);
                        return;
                    }
                case "gakusyufromurl":
                    sm.References = null;
                    if (!this.opt.isExternalFileEnable)
                    {
                        sm.Event = "OnDokudenpaError";
                        sm.References = new string[] { "permission denied" };
                        return;
                    }
                    if (args == null || args == "")
                    {
                        this._IFFromURL();
                        return;
                    }
                    else
                    {
                        this._GakusyuFromURL(args);
                        return;
                    }
                case "gakusyu":
                    sm.References = null;
                    this._Gakusyu(args);
                    return;
                case "mode":
                    sm.References = null;
                    // Sets the mode that later generations filter by. Learning ignores this
                    // setting and takes its mode from parenthesized markers in the text.
                    this.opt.mode = args.Trim();
                    return;
                default:
                    sm.Event = "OnDokudenpaError";
                    sm.References = new string[] { "unknown command" };
                    return;
            }
        }

        /// <summary>
        /// Detaches itself so that only the run started by DoCommand replies. A null or blank
        /// result sends nothing; a "none" result is sent. The untrimmed result goes into
        /// References.
        /// </summary>
        private void bgwDenpa_RunWorkerCompleted_Command(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            this.bgwDenpa.RunWorkerCompleted -= bgwDenpa_RunWorkerCompleted_Command;
            CreateDenpaArgument arg = (CreateDenpaArgument)e.Result;
            string data = arg.result;
            if (data == null) return;
            data = data.Trim();
            if (data.Length == 0) return;

            arg.message.References = new string[] { arg.result };
            SendMessageArgument argument = new SendMessageArgument();
            argument.message = arg.message;
            argument.hwnd = arg.hwnd;
            if (!this.bgwSendMessanger.IsBusy) this.bgwSendMessanger.RunWorkerAsync(argument);
        }

        /// <summary>
        /// Serializes the message, traces it, and sends it to the target window with a timeout
        /// argument of 3000. ObjectDisposedException is ignored, which can occur if the form is
        /// closing while the send runs.
        /// </summary>
        private void bgwSendMessanger_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            SendMessageArgument argument = (SendMessageArgument)e.Argument;
            SSTPLib.SSTPMessage sm = argument.message;
            byte[] request = sm.GetRequest();
            _Trace("Send SSTP\r\n" + sm.GetString());
            try
            {
                SSTPLib.DSSTPSender.SendWMCopyDataNoBlock(argument.hwnd, this.Handle, request, 3000);
            }
            catch (ObjectDisposedException) { }
        }

        #endregion SSTP受け取り
    }
}
