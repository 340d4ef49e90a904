/*
 * Plays AtoZForm rounds through Drill and checks the clipboard announcement, the results page, the
 * finger guide, the saved report and the prompt on close. Most tests end with Drill.Close, which
 * discards the results so closing raises no prompt.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace mojikanakun.Tests
{
    public class AtoZFormTests
    {
        [Fact]
        public void SpaceStartsARoundOfAToZAndTheResultIsReadAndRecorded()
        {
            var form = Ui.Show(new AtoZForm());
            try
            {
                // Pressing B before A gives one error in 27 presses, so accuracy is 26/27 = 96.3%
                // and the miss list reads A1.
                var shown = Drill.PlayRound(form, item => item == "A" ? "B" : null);
                Assert.Equal(Enumerable.Range('A', 26).Select(c => ((char)c).ToString()), shown);
                Assert.Matches(@"^\d\d分\d\d秒\d\d、正確率 96\.3%、エラー 1、A1、スペースキーでスタート$", Ui.Clip());
                Assert.Equal("START: Space", Ui.Text(form, "lblStart"));

                string page = Drill.ResultsPage(form);
                // The time on the results page must be the same text as the first field of the
                // clipboard announcement.
                Assert.Contains("1回目\n" + Ui.Clip().Split('、')[0] + "\n正確率 96.3%\nエラー 1\nA1\n", page);
            }
            finally { Drill.Close(form); }
        }

        [Fact]
        public void TheGuideForZIsZsOwn()
        {
            var (shown, own) = GuideForLastLetter(Ui.Show(new AtoZForm()));
            Assert.Equal("左 小指\n下", own);
            Assert.Equal(own, shown);
        }

        // 設定→指ガイドあり で最後の 1 文字の手前まで打ち、表示されたガイドと、その文字自身のガイドを返す
        internal static (string Shown, string Own) GuideForLastLetter(Form form)
        {
            try
            {
                Ui.Get<MenuStrip>(form, "menuStrip").Items.Cast<ToolStripMenuItem>().First(m => m.Text == "設定(&S)")
                    .DropDownItems[0].PerformClick();
                // With stopBefore 1, only 25 letters are typed, so the form is left waiting on the
                // last letter and its guide is on screen.
                Drill.PlayRound(form, stopBefore: 1);
                string shown = Ui.Text(form, "lblGuide");
                // ShowGuide is run again for the current index so its freshly built text can be
                // compared with what the round displayed.
                Ui.Call(form, "ShowGuide", Ui.Get<int>(form, "currentIndex"));
                return (shown, Ui.Text(form, "lblGuide"));
            }
            finally { Ui.Call(form, "EndTest"); Drill.Close(form); }
        }

        [Fact]
        public void SavedReportIsUtf8AndALaterRoundStillAsksBeforeClosing()
        {
            var form = Ui.Show(new AtoZForm());
            string path = Ui.TempFile("AtoZ成績.txt");
            Drill.PlayRound(form);
            // The answer is queued before ExportResults because the save dialog is modal and the
            // call returns only after it closes.
            Ui.AnswerFileDialog(path);
            Ui.Call(form, "ExportResults", null, EventArgs.Empty);
            string report = File.ReadAllText(path, Encoding.UTF8);
            Assert.Contains("1回目", report);
            Assert.Contains("【累計】", report);
            // A form created after the save must already hold that save's folder in lastFolder.
            using (var next = new AtoZForm()) Assert.Equal(Path.GetDirectoryName(path), Ui.Get<string>(next, "lastFolder"));

            Drill.PlayRound(form);
            string asked = null;
            // Cancel on the confirmation keeps the form open; answering No on the next close lets
            // it close and be disposed.
            Ui.WhenOpen(f => f.Text == "確認", f => { asked = f.Text; Ui.Click(f, "Cancel"); });
            form.Close();
            Assert.NotNull(asked);
            Assert.False(form.IsDisposed);

            Ui.WhenOpen(f => f.Text == "確認", f => Ui.Click(f, "No"));
            form.Close();
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void TheResultsPageAddsUpEveryRound()
        {
            var form = Ui.Show(new AtoZForm());
            try
            {
                // Round one has one Q before A (26/27 = 96.3%); round two has one before A and two
                // before B (3 errors, 26/29 = 89.7%), giving 93.0%, 4 errors and misses A2 B2.
                Drill.PlayRound(form, item => item == "A" ? "Q" : null);
                Drill.PlayRound(form, item => item == "A" ? "Q" : item == "B" ? "QQ" : null);
                string[] page = Drill.ResultsPage(form).Split('\n');

                Assert.Equal("正確率 89.7%", page[Array.IndexOf(page, "2回目") + 2]);
                // Reads a time such as 01分23秒45 as minutes, seconds and hundredths: 1 min 23.45 s.
                TimeSpan Time(string s) => new TimeSpan(0, 0, int.Parse(s.Substring(0, 2)), int.Parse(s.Substring(3, 2)), int.Parse(s.Substring(6, 2)) * 10);
                var average = TimeSpan.FromMilliseconds((Time(page[Array.IndexOf(page, "1回目") + 1]) + Time(page[Array.IndexOf(page, "2回目") + 1])).TotalMilliseconds / 2);
                int total = Array.IndexOf(page, "【累計】");
                Assert.Equal($"平均時間　{average.Minutes:D2}分{average.Seconds:D2}秒{average.Milliseconds / 10:D2}", page[total + 1]);
                Assert.Equal("平均正確率　93.0%", page[total + 2]);
                Assert.Equal("エラー合計　4", page[total + 3]);
                Assert.Equal("ミス　A2 B2", page[total + 4]);
            }
            finally { Drill.Close(form); }
        }
    }
}
