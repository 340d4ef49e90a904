/*
 * Runs the shared TypingForm checks against TypingRForm, and adds one test that each round shows
 * the file's lines in a new order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace mojikanakun.Tests
{
    public class TypingRFormTests
    {
        [Fact]
        public void EachRoundShowsTheLinesInANewOrder()
        {
            var lines = new[] { "いち", "に", "さん", "し", "ご", "ろく", "なな", "はち" };
            // Eight lines joined by CRLF with no trailing line break; they can appear in 40320
            // orders.
            var form = TypingFormTests.Open(new TypingRForm(), "ランダム.txt", string.Join("\r\n", lines), Encoding.UTF8);
            try
            {
                var rounds = new List<List<string>>();
                for (int round = 0; round < 2; round++)
                {
                    var shown = new List<string>();
                    TypingFormTests.Key(form, Keys.Enter);
                    // Each round types whichever line is displayed until the display returns to
                    // the start prompt, and records the order shown.
                    while (TypingFormTests.Display(form) != "START:Enter")
                    {
                        shown.Add(TypingFormTests.Display(form));
                        TypingFormTests.Type(form, shown.Last());
                    }
                    // Each round must show every line exactly once, sorted back to the file's
                    // lines.
                    Assert.Equal(lines.OrderBy(l => l), shown.OrderBy(l => l));
                    rounds.Add(shown);
                }
                // The first round must differ from the file's order, and the second from the
                // first.
                Assert.NotEqual(lines, rounds[0]);
                Assert.NotEqual(rounds[0], rounds[1]);
                Assert.Contains("2回目", TypingFormTests.Report(form));
            }
            finally { form.Close(); }
        }

        [Fact]
        public void ExitAsksAgainAfterARoundPlayedSinceTheLastSave() => TypingFormTests.AssertExitAsksAfterALaterRound(new TypingRForm());

        [Fact]
        public void DetectEncodingTellsUtf8FromShiftJis() => TypingFormTests.AssertDetectEncoding(new TypingRForm());

        [Fact]
        public void MistakesGoToTheExpectedCharacterAndCorrectionsAreCounted() => TypingFormTests.AssertMistakesAndCorrections(new TypingRForm());

        [Fact]
        public void ARoundEndedBySkipIsRecordedWithItsSpeed() => TypingFormTests.AssertSkipEndsTheRound(new TypingRForm());

        [Fact]
        public void ASavedSessionResumesOnItsLine() => TypingFormTests.AssertSessionRoundTrip(() => new TypingRForm());
    }
}
