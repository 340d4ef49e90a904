/*
 * Checks that AtoZRForm shuffles the alphabet each round and that its finger guide matches the
 * letter left on screen.
 */
using System.Linq;
using Xunit;

namespace mojikanakun.Tests
{
    public class AtoZRFormTests
    {
        [Fact]
        public void EachRoundShufflesTheAlphabet()
        {
            var form = Ui.Show(new AtoZRForm());
            try
            {
                var alphabet = Enumerable.Range('A', 26).Select(c => ((char)c).ToString()).ToList();
                // The wrong key 1 goes before A wherever A lands in the shuffle, so the clipboard
                // still reports A1 and 26/27 = 96.3%.
                var first = Drill.PlayRound(form, item => item == alphabet[0] ? "1" : null);
                Assert.Matches(@"^\d\d分\d\d秒\d\d、正確率 96\.3%、エラー 1、A1、スペースキーでスタート$", Ui.Clip());
                var second = Drill.PlayRound(form);
                Assert.Equal(alphabet, first.OrderBy(c => c));
                Assert.Equal(alphabet, second.OrderBy(c => c));
                Assert.NotEqual(alphabet, first);
                Assert.NotEqual(first, second);
                Assert.Contains("2回目", Drill.ResultsPage(form));
            }
            finally { Drill.Close(form); }
        }

        [Fact]
        public void TheGuideForTheLastLetterIsItsOwn()
        {
            // The order is random, so only the displayed guide and the recomputed guide are
            // compared, with no fixed expected text.
            var (shown, own) = AtoZFormTests.GuideForLastLetter(Ui.Show(new AtoZRForm()));
            Assert.Equal(own, shown);
        }
    }
}
