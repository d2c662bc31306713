/*
 * These tests start the tray program through Harness and call its menu handlers by name. A dialog
 * that a handler opens is answered by a timer from inside its modal loop, so the answer is set up
 * before the click. The tests check the tooltip where results are reported, the word count, the
 * about box, the trace window, the options saved on exit, and learning from a text dialog and from
 * an HTTP page. The URL test serves one Shift_JIS page from an HttpListener on a random local
 * port.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Xunit;

namespace dokudenpa.Tests
{
    /// <summary>The tray menu's jobs, started as the program starts them.</summary>
    public class ProgramTests
    {
        [Fact]
        public void StartOnFreshDatabaseReportsZeroWordsAndExitSavesOptions()
        {
            Harness.Run(h =>
            {
                // A new database starts with zero words, and the database file exists at the
                // configured path once the program has started.
                Assert.Equal("単語数 - 0", h.Tooltip);
                Assert.True(File.Exists(Path.Combine(Harness.Folder, "test.db")));
                h.Menu("cmenuExit_Click");
                Assert.True(h.Main.IsDisposed);
                using (FileStream fs = File.OpenRead(Harness.OptionPath))
                {
                    Option saved = (Option)new XmlSerializer(typeof(Option)).Deserialize(fs);
                    // The harness never set maxlength, so the 100 read back here is the default
                    // that the exit wrote.
                    Assert.Equal(100, saved.maxlength);
                }
            });
        }

        [Fact]
        public void TextDialogLearnsOnOkAndNothingOnCancel()
        {
            Harness.Run(h =>
            {
                // Cancel must learn nothing, and WordCount reads the database directly rather than
                // the tooltip.
                Harness.AnswerTextDialog("今日は良い天気です", false);
                h.Menu("cmenuFromText_Click");
                Assert.Equal(0, h.WordCount);

                Harness.AnswerTextDialog("今日は良い天気です", true);
                h.Menu("cmenuFromText_Click");
                h.WaitLearned();
                Assert.Equal("単語数 - 5", h.Tooltip);
            });
        }

        [Fact]
        public void UrlDialogLearnsShiftJisPageAndReportsUnreachableUrl()
        {
            // A random port between 18000 and 18999 makes a clash with another run less likely.
            int port = 18000 + new Random().Next(1000);
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                new Thread(() =>
                {
                    // Serves a single request, the page encoded as Shift_JIS, and then the thread
                    // ends.
                    HttpListenerContext c = listener.GetContext();
                    byte[] page = Encoding.GetEncoding(932).GetBytes("<html><body>今日は良い天気です。明日は雨が降るでしょう。</body></html>");
                    c.Response.OutputStream.Write(page, 0, page.Length);
                    c.Response.Close();
                }) { IsBackground = true }.Start();

                Harness.Run(h =>
                {
                    Harness.AnswerTextDialog("http://127.0.0.1:" + port + "/", true);
                    h.Menu("cMenuFromURL_Click");
                    h.WaitLearned();
                    Assert.Contains("天気", h.Command("@SELECT main FROM tangotbl WHERE main='天気'"));

                    // Nothing listens on port + 1, so the fetch fails and the failure message goes
                    // to the tooltip.
                    h.Command("gakusyufromurl http://127.0.0.1:" + (port + 1) + "/", false);
                    Assert.StartsWith("読み込みに失敗しました", h.Tooltip);
                }, opt => { opt.isSQLEnable = true; opt.isExternalFileEnable = true; });
            }
        }

        [Fact]
        public void VersionInformationShowsTheWordCount()
        {
            Harness.Run(h =>
            {
                string message = null;
                Harness.OnDialog("このプログラムについて...", f =>
                {
                    // Mono's message box draws its text: read it from the form's string fields
                    message = string.Join(" ", f.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(x => x.FieldType == typeof(string)).Select(x => x.GetValue(f)));
                    f.Close();
                });
                h.Menu("cmenuAbout_Click");
                // On a fresh database the about box shows zero words.
                Assert.Contains("[単語数:0]", message);
            });
        }

        [Fact]
        public void TraceShowsLearnedChainAndGenerationAndReopensAfterRestart()
        {
            Harness.Run(h =>
            {
                h.Menu("cmenuDokudenpa1_Click");
                // Generating with no words learned writes that to the tooltip.
                Assert.Equal("単語がありませんでした", h.Tooltip);

                h.Menu("cmenuTrace_Click");
                // Close from code counts as a user close, so the trace window is only hidden; the
                // next menu click shows the same instance again.
                h.Main.frmTrace.Close();
                Assert.False(h.Main.frmTrace.Visible);
                h.Menu("cmenuTrace_Click");
                h.Command("gakusyu 今日は良い天気です", false);
                h.WaitLearned();
                Func<string> trace = () => h.Main.frmTrace.Controls[0].Text;
                // A learned chain is traced after >, with each word followed by |.
                Harness.Until(() => trace().Contains(">今日|は|良い|天気|です|"), "the learned chain");
                Assert.Contains("Command:gakusyu 今日は良い天気です", trace());

                h.Menu("cmenuDokudenpa1_Click");
                // Generation steps appear in the trace marked with <<.
                Harness.Until(() => trace().Contains("<<"), "the generation steps");

                FrmTrace before = h.Main.frmTrace;
                h.Menu("cmenuExit_Click");
                // The old, hidden trace window is disposed by hand before the restart.
                before.Dispose();
                h.Start();
                // A trace window that was open at exit is shown again by the restarted program.
                Assert.True(h.Main.frmTrace.Visible);
            });
        }
    }
}
