using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Xunit;

namespace dokudenpa.Tests
{
    /// <summary>One started program: FrmMain as Program.Main starts it, on the tests' UI thread,
    /// with its options file written first (the database in the test folder).</summary>
    internal sealed class Harness
    {
        public static readonly string OptionPath = Path.Combine(Application.StartupPath, Path.GetFileNameWithoutExtension(Application.ExecutablePath) + ".opt");
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        public FrmMain Main;

        /// <summary>Mono's WindowsFormsSynchronizationContext posts to the thread that first made it,
        /// so every test runs on this one UI thread.</summary>
        private static readonly BlockingCollection<Action> uiWork = new BlockingCollection<Action>();

        static Harness()
        {
            Thread ui = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (Action work in uiWork.GetConsumingEnumerable()) work();
            });
            ui.IsBackground = true;
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        /// <summary>Runs body against a started program on a fresh database, then ends the program.</summary>
        public static void Run(Action<Harness> body, Action<Option> configure = null)
        {
            Exception error = null;
            ManualResetEvent done = new ManualResetEvent(false);
            uiWork.Add(() =>
            {
                Harness h = new Harness();
                try
                {
                    File.Delete(Path.Combine(Folder, "test.db"));
                    Option opt = new Option { databasename = Path.Combine(Folder, "test.db"), isMecabUse = true, isBusyOnGakusyu = true };
                    if (configure != null) configure(opt);
                    using (FileStream fs = File.Create(OptionPath)) new XmlSerializer(typeof(Option)).Serialize(fs, opt);
                    h.Start();
                    body(h);
                }
                catch (Exception e) { error = e; }
                finally
                {
                    if (h.Main != null && !h.Main.IsDisposed) h.Main.Close();
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
                    Application.DoEvents();
                    File.Delete(OptionPath);
                    done.Set();
                }
            });
            done.WaitOne();
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Starts the program again, as Program.Main does.</summary>
        public void Start()
        {
            Main = new FrmMain();
            Main.fmo = new SSTPLib.FMO();
            Main.Show();
            Application.DoEvents();
        }

        /// <summary>Pumps the UI thread until the condition holds; fails after ten seconds.</summary>
        public static void Until(Func<bool> condition, string what)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(sw.ElapsedMilliseconds < 10000, "timed out waiting for " + what);
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static object Call(object target, string method, params object[] args)
        {
            try
            {
                return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        public static T Field<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        }

        /// <summary>The tray icon's tooltip, where every output ends.</summary>
        public string Tooltip { get { return Field<NotifyIcon>(Main, "notifyIcon").Text; } }

        public int WordCount { get { return (int)Call(Main, "_GetTangoCount"); } }

        /// <summary>Clicks a tray menu item by its handler.</summary>
        public void Menu(string handler)
        {
            Call(Main, handler, Main, EventArgs.Empty);
        }

        /// <summary>Waits until the learning worker has taken everything queued.</summary>
        public void WaitLearned()
        {
            Until(() => !Field<System.ComponentModel.BackgroundWorker>(Main, "bgwGakusyu").IsBusy && Tooltip.StartsWith("単語数"), "learning");
        }

        /// <summary>Answers the next dialog with this title, from inside its modal loop.</summary>
        public static void OnDialog(string title, Action<Form> answer)
        {
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += (s, e) =>
            {
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(o => o.Text == title && o.Visible);
                if (f == null) return;
                t.Stop();
                answer(f);
            };
            t.Start();
        }

        /// <summary>Answers the next FrmText dialog with text, by OK or by Cancel.</summary>
        public static void AnswerTextDialog(string text, bool ok)
        {
            OnDialog("学習", f =>
            {
                ((FrmText)f).txtMain.Text = text;
                (ok ? f.AcceptButton : f.CancelButton).PerformClick();
            });
        }

        /// <summary>Types a line into the command-line window (opened from the menu) and returns the
        /// reply shown for it, or "" when none comes.</summary>
        public string Command(string line, bool replyExpected = true)
        {
            // FrmMain drops a reply while it is still sending the one before, as it would for a fast typist
            Until(() => !Field<System.ComponentModel.BackgroundWorker>(Main, "bgwSendMessanger").IsBusy, "the previous reply");
            Menu("cmenuCommandLine_Click");
            TextBox input = Field<TextBox>(Main.frmCommand, "txtCommand");
            TextBox output = Field<TextBox>(Main.frmCommand, "txtResult");
            int start = output.Text.Length;
            input.Text = line;
            Call(Main.frmCommand, "txtCommand_KeyDown", input, new KeyEventArgs(Keys.Enter));
            Func<string> reply = () => output.Text.Substring(start).Replace("> " + line + "\r\n", "");
            if (!replyExpected) return reply();
            Until(() => reply().Contains("Event:"), "the reply to " + line);
            return reply();
        }
    }
}
