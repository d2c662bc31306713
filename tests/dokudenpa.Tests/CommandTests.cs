/*
 * These tests drive the program through its command-line window. Each Harness.Run starts FrmMain
 * on a fresh test.db, with options the optional lambda can change. h.Command types a line and
 * returns the Event and Reference lines of the reply. Lines that get no reply, such as gakusyu,
 * option and mode, are sent with false; after learning, WaitLearned waits for the background
 * worker so later queries see the whole table. The harness turns on MeCab and isBusyOnGakusyu,
 * while SQL, compact and file or URL learning also need isSQLEnable or isExternalFileEnable.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace dokudenpa.Tests
{
    /// <summary>SSTP commands typed into FrmCommand, answered by FrmMain through SSTPLib.</summary>
    public class CommandTests
    {
        /// <summary>
        /// Header of replies to wakati, count, option and SQL lines; in each, Reference0 is the
        /// number of Reference lines that follow, e.g. 4 for the option listing.
        /// </summary>
        private const string Result = "Event: OnDokudenpaCommandResult\r\n";
        /// <summary>
        /// Two sentences that share 良い天気です, so words and chains repeat; the count tests expect 8
        /// rows from it.
        /// </summary>
        private const string Sentence = "今日は良い天気です。明日は良い天気です。";

        /// <summary>
        /// With MeCab the text splits into morphemes; without it the program's own splitter gives
        /// coarser pieces, as the second case shows.
        /// </summary>
        [Theory]
        [InlineData(true, "今日|は|良い|天気|です")]
        [InlineData(false, "今日は|良い|天気です")]
        public void WakatiSplitsWithMecabOrTheOwnSplitter(bool mecab, string words)
        {
            Harness.Run(h =>
            {
                Assert.Equal(Result + "Reference0: 1\r\nReference1: " + words + "\r\n", h.Command("wakati 今日は良い天気です"));
            }, opt => opt.isMecabUse = mecab);
        }

        [Fact]
        public void GakusyuThenCountShowsTheLearnedWords()
        {
            Harness.Run(h =>
            {
                // The echo of the line is removed from the reply, so an empty string means nothing
                // else had been printed when the call returned.
                Assert.Equal("", h.Command("gakusyu " + Sentence, false));
                h.WaitLearned();
                Assert.Equal(Result + "Reference0: 1\r\nReference1: 8\r\n", h.Command("count"));
            });
        }

        [Fact]
        public void DokudenpaMakesASentenceFromTheKeyword()
        {
            Harness.Run(h =>
            {
                h.Command("gakusyu " + Sentence, false);
                h.WaitLearned();
                string reply = h.Command("dokudenpa 天気");
                // Generation replies under its own event, with the sentence in Reference0 and no
                // count before it.
                Assert.StartsWith("Event: OnDokudenpaDokudenpaResult\r\nReference0: ", reply);
                Assert.Contains("天気です", reply);
                reply = h.Command("dokudenparandom 良い天気");
                // dokudenparandom takes several words, so a sentence holding either of them
                // passes.
                Assert.Matches("Reference0: .*(良い|天気)", reply);
            });
        }

        [Fact]
        public void OptionSetsAndListsAndModeIsUsedForGeneration()
        {
            Harness.Run(h =>
            {
                h.Command("option maxlength=50", false);
                h.Command("option lineend=！", false);
                h.Command("mode test", false);
                // The listing pads each name to ten columns and puts its value in brackets;
                // balloon keeps its default False.
                Assert.Equal(Result + "Reference0: 4\r\nReference1: maxlength [50]\r\nReference2: lineend   [！]\r\nReference3: balloon   [False]\r\nReference4: mode      [test]\r\n", h.Command("option"));

                // The (test) prefix ties this text to mode test, so after mode other the same
                // keyword gives none.
                h.Command("gakusyu (test)今日は良い天気です", false);
                h.WaitLearned();
                Assert.Contains("今日は良い天気です！", h.Command("dokudenpa 天気"));
                h.Command("option lineend=", false);
                // With an empty lineend the sentence may end in any of 。！？, so the regex accepts
                // all three.
                Assert.Matches("今日は良い天気です[。！？]", h.Command("dokudenpa 天気"));
                h.Command("mode other", false);
                Assert.Contains("Reference0: none", h.Command("dokudenpa 天気"));
            });
        }

        [Fact]
        public void SqlGakusyuFromFileAnalyzeAndQuit()
        {
            Harness.Run(h =>
            {
                string file = Path.Combine(Harness.Folder, "sjis.txt");
                // Written in Shift_JIS (code page 932), so this also tests that gakusyufromfile
                // reads that encoding.
                File.WriteAllText(file, Sentence, Encoding.GetEncoding(932));
                h.Command("gakusyufromfile " + file, false);
                h.WaitLearned();
                Assert.Equal(Result + "Reference0: 1\r\nReference1: 8\r\n", h.Command("@SELECT COUNT(*) FROM tangotbl"));
                // A row holds a word with the words before and after it: 天気 after 良い and before
                // です, counted 2 because Sentence has it twice.
                Assert.Equal(Result + "Reference0: 1\r\nReference1: 天気|良い|です|2\r\n", h.Command("@SELECT main,pre,post,count FROM tangotbl WHERE main='天気'"));
                // analyze gives no reply, but it fills SQLite's sqlite_stat1 table, which the next
                // query reads.
                Assert.Equal("", h.Command("analyze", false));
                Assert.Contains("Reference1: tangotbl", h.Command("@SELECT tbl FROM sqlite_stat1"));
                h.Command("quit", false);
                // quit closes FrmMain for good, not just its window.
                Assert.True(h.Main.IsDisposed);
            }, opt => { opt.isSQLEnable = true; opt.isExternalFileEnable = true; });
        }

        [Fact]
        public void CompactDropsTheRarestChainsAndGenerationStillFindsWords()
        {
            Harness.Run(h =>
            {
                h.Command("gakusyu " + Sentence, false);
                // Learning this sentence again raises its chain's count, so the chain survives
                // compact while chains seen once are dropped, as the count=1 query checks.
                h.Command("gakusyu 今日は良い天気です", false);
                h.WaitLearned();
                h.Command("compact", false);
                Assert.Equal("単語数 - 5", h.Tooltip);
                Assert.Contains("Reference1: 0", h.Command("@SELECT COUNT(*) FROM tangotbl WHERE count=1"));
                Assert.Contains("今日は良い天気です", h.Command("dokudenpa 天気"));
            }, opt => opt.isSQLEnable = true);
        }

        [Fact]
        public void ErrorReplies()
        {
            Harness.Run(h =>
            {
                string error = "Event: OnDokudenpaError\r\nReference0: ";
                Assert.Equal(error + "no command\r\n", h.Command(""));
                Assert.Equal(error + "unknown command\r\n", h.Command("foo"));
                Assert.Equal(error + "invalid option\r\n", h.Command("option maxlength"));
                Assert.Equal(error + "invalid option\r\n", h.Command("option color=red"));
                // With SQL and external files off, each of these gets the same refusal.
                foreach (string command in new[] { "@SELECT 1", "compact", "gakusyufromfile x.txt", "gakusyufromurl http://127.0.0.1/" })
                {
                    Assert.Equal(error + "permission denied\r\n", h.Command(command));
                }
                // 200 copies keep the learning worker busy, so the dokudenpa line arrives while
                // isBusyOnGakusyu holds and gets the reply busy.
                h.Command("gakusyu " + new StringBuilder().Insert(0, "今日は良い天気です。", 200), false);
                Assert.Equal("Event: OnDokudenpaDokudenpaResult\r\nReference0: busy\r\n", h.Command("dokudenpa 天気"));
                // Lets the long learning job finish before the harness closes the program.
                h.WaitLearned();
            });
        }
    }
}
