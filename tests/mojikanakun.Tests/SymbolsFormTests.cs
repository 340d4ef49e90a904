/*
 * Plays SymbolsForm rounds of 21 symbols and checks the clipboard result and the saved report,
 * including how the backslash is typed and written.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace mojikanakun.Tests
{
    public class SymbolsFormTests
    {
        // 表示された記号を打つ。\ は ¥ キー（yen）で打ち、wrong があればその前に打つ
        static string[] PlayRound(SymbolsForm form, char yen, Func<string, string> wrong)
        {
            Drill.Start(form);
            var shown = new string[21];
            for (int i = 0; i < shown.Length; i++)
            {
                shown[i] = Drill.Current(form);
                foreach (char w in wrong(shown[i]) ?? "") Drill.Press(form, w);
                Drill.Press(form, shown[i] == "\\" ? yen : shown[i][0]);
            }
            return shown;
        }

        [Fact]
        public void TwentyOneShuffledSymbolsAreTypedAndTheResultIsRead()
        {
            var form = Ui.Show(new SymbolsForm());
            try
            {
                string first = null;
                // first is set only on the first call, so the wrong key a goes before the first
                // symbol shown: 21/22 = 95.5% and one miss for that symbol.
                var shown = PlayRound(form, '¥', s => (first ??= s) == s ? "a" : null);
                Assert.Equal(21, shown.Distinct().Count());
                Assert.Contains("\\", shown);
                // Regex.Escape is needed because the missed symbol may be a regex metacharacter.
                Assert.Matches(@"^\d\d分\d\d秒\d\d、正確率 95\.5%、エラー 1、" + System.Text.RegularExpressions.Regex.Escape(first) + "1、スペースキーでスタート$", Ui.Clip());
                Assert.Contains("1回目", Drill.ResultsPage(form));
            }
            finally { Drill.Close(form); }
        }

        [Fact]
        public void FullWidthYenIsAcceptedAndTheSavedReportWritesYenForBackslash()
        {
            var form = Ui.Show(new SymbolsForm());
            string path = Ui.TempFile("記号成績.txt");
            try
            {
                // The full-width yen is pressed for the backslash, with one wrong x before it.
                PlayRound(form, '￥', s => s == "\\" ? "x" : null);
                Assert.EndsWith("、エラー 1、\\1、スペースキーでスタート", Ui.Clip());
                Ui.AnswerFileDialog(path);
                Ui.Call(form, "ExportResults", null, EventArgs.Empty);
                string[] report = File.ReadAllLines(path, Encoding.UTF8);
                // In the saved file the third line is the round header and lines five to seven
                // hold accuracy, errors and misses, with the backslash written as ¥.
                Assert.Equal(new[] { "1回目" }, report.Skip(2).Take(1));
                Assert.Equal(new[] { "正確率 95.5%", "エラー 1", "¥1" }, report.Skip(4).Take(3));
                // Skipping to two lines after 【累計】 passes over the average time line, and these
                // must be the file's last three lines.
                Assert.Equal(new[] { "平均正確率　95.5%", "エラー合計　1", "ミス　¥1" }, report.Skip(Array.IndexOf(report, "【累計】") + 2));
            }
            finally { Drill.Close(form); }
        }
    }
}
