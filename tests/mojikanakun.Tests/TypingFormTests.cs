/*
 * Drives TypingForm, and through the shared Assert helpers TypingRForm too, by opening a practice
 * file via the file dialog and typing into the input box through its KeyDown handler and text
 * changes. Key waits until the form's delayed check has run, so each assertion sees the state
 * after the keystroke. The tests cover a full round and its report, the exit prompt, encoding
 * detection, mistakes and corrections, skipping, and resuming a saved session.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace mojikanakun.Tests
{
    public class TypingFormTests
    {
        // 入力欄へのキー操作：KeyDown のあとに文字が入る。判定は Task.Delay(1) のあと UI スレッドへ Invoke されるので、
        // それより後に届く目印が処理されるまで待つ
        internal static void Key(Form form, Keys key, string textAfter = null)
        {
            var input = Ui.Get<TextBox>(form, "txtInput");
            Ui.Call(form, "TxtInput_KeyDown", input, new KeyEventArgs(key));
            // With no textAfter only the KeyDown handler runs, as for Enter, Ctrl or Alt+Right.
            if (textAfter == null) return;
            input.Text = textAfter;
            bool checkedAfter = false;
            System.Threading.Tasks.Task.Delay(50).ContinueWith(_ => form.Invoke(new MethodInvoker(() => checkedAfter = true)));
            while (!checkedAfter) Ui.Pump(5);
        }

        internal static void Type(Form form, string text)
        {
            // Each character is one KeyDown followed by the box's text growing by that character.
            foreach (char c in text) Key(form, Keys.A, Ui.Text(form, "txtInput") + c);
        }

        internal static void Backspace(Form form, int times = 1)
        {
            // Each Backspace removes the last character of the current text after its KeyDown.
            for (int i = 0; i < times; i++) Key(form, Keys.Back, Ui.Text(form, "txtInput").Remove(Ui.Text(form, "txtInput").Length - 1));
        }

        internal static T Open<T>(T form, string name, string text, Encoding encoding) where T : Form
        {
            string path = Ui.TempFile(name);
            File.WriteAllText(path, text, encoding);
            Ui.Show(form);
            // The answer is queued before OpenFile_Click because the open dialog is modal and the
            // call returns only after it closes.
            Ui.AnswerFileDialog(path);
            Ui.Call(form, "OpenFile_Click", null, EventArgs.Empty);
            return form;
        }

        internal static string Display(Form form) => Ui.Text(form, "txtDisplay");
        internal static string Info(Form form) => Ui.Text(form, "txtInfo");
        /// <summary>
        /// CRLF is turned into \n so the expected strings can be written with \n alone.
        /// </summary>
        internal static string Report(Form form) => ((string)Ui.Call(form, "BuildResultsText")).Replace("\r\n", "\n");

        [Fact]
        public void APracticeFileIsTypedLineByLineAndReported()
        {
            var form = Open(new TypingForm(), "練習.txt", "あいう\r\nかき\r\n", new UTF8Encoding(false));
            try
            {
                Assert.Equal("START:Enter", Display(form));
                Assert.Equal("エンターキーでスタート", Ui.Clip());
                Key(form, Keys.Enter);
                Assert.Equal("あいう", Display(form));
                Assert.Equal("あいう", Ui.Clip());
                // x in place of い is one mistake, charged to い, and the Backspace is one
                // correction; five characters with one mistake match the 80.0% checked later.
                Type(form, "あx");
                Backspace(form);
                Type(form, "いう");
                Assert.Equal("かき", Display(form));
                Assert.Matches(@"^\d\d分\d\d秒\d  訂正 1  行 2/2 残り 1  \nミス い1 $", Info(form));
                // The clipboard is overwritten first, so the check below shows that pressing Ctrl
                // copied the current line again.
                Clipboard.SetText("-");
                Key(form, Keys.ControlKey | Keys.Control);
                Assert.Equal("かき", Ui.Clip());
                Type(form, "かき");
                Assert.Equal("START:Enter", Display(form));
                Assert.Matches(@"速度 \d+字/分  正確率 80\.0%$", Info(form));

                string page = Ui.ReadWindow("成績ページ", () => Ui.Call(form, "ShowResults_Click", null, EventArgs.Empty));
                Assert.Contains("1回目", page);
                Assert.Contains("訂正 1\nミス い1 \nスキップ 0\n", page);
                Assert.Contains("正確率 80.0%\n\n【累計】", page);

                string path = Ui.TempFile("入力練習成績.txt");
                Ui.AnswerFileDialog(path);
                Ui.Call(form, "ExportResults_Click", null, EventArgs.Empty);
                // The exported file must hold exactly the text of the results page.
                Assert.Equal(page, File.ReadAllText(path, Encoding.UTF8).Replace("\r\n", "\n"));
            }
            finally { form.Close(); }
        }

        [Fact]
        public void ExitAsksAgainAfterARoundPlayedSinceTheLastSave() => AssertExitAsksAfterALaterRound(new TypingForm());

        internal static void AssertExitAsksAfterALaterRound(Form form)
        {
            // A one-line file with the single character a keeps each round to one keystroke.
            Open(form, "exit.txt", "a\n", Encoding.ASCII);
            Key(form, Keys.Enter);
            Type(form, "a");
            Ui.AnswerFileDialog(Ui.TempFile("exit成績.txt"));
            Ui.Call(form, "ExportResults_Click", null, EventArgs.Empty);
            // This round comes after the export, so the results are unsaved again and exiting must
            // ask.
            Key(form, Keys.Enter);
            Type(form, "a");
            string asked = null;
            Ui.WhenOpen(f => f.Text == "確認", f => { asked = f.Text; Ui.Click(f, "Cancel"); });
            Ui.Call(form, "Exit_Click", null, EventArgs.Empty);
            Assert.NotNull(asked);
            Assert.False(form.IsDisposed);
            // 「はい」で開いた保存ダイアログを取り消すと、保存されていないので閉じずにまた尋ねる
            Ui.WhenOpen(f => f.Text == "確認", f => { Ui.WhenOpen(d => d.GetType().Name == "DialogForm", d => Ui.Click(d, "Cancel")); Ui.Click(f, "Yes"); });
            Ui.Call(form, "Exit_Click", null, EventArgs.Empty);
            Assert.False(form.IsDisposed);
            asked = null;
            Ui.WhenOpen(f => f.Text == "確認", f => { asked = f.Text; Ui.Click(f, "Cancel"); });
            Ui.Call(form, "Exit_Click", null, EventArgs.Empty);
            Assert.NotNull(asked);
            form.Close();
        }

        [Fact]
        public void DetectEncodingTellsUtf8FromShiftJis() => AssertDetectEncoding(new TypingForm());

        internal static void AssertDetectEncoding(Form form)
        {
            // Registering the code pages provider makes shift_jis available to
            // Encoding.GetEncoding.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            string Detect(string name, byte[] bytes)
            {
                string path = Ui.TempFile(name);
                File.WriteAllBytes(path, bytes);
                return ((Encoding)Ui.Call(form, "DetectEncoding", path)).WebName;
            }
            // The form is never shown here; using disposes it after the checks.
            using (form)
            {
                Assert.Equal("utf-8", Detect("bom.txt", new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes("ねこ")).ToArray()));
                Assert.Equal("utf-8", Detect("utf8.txt", Encoding.UTF8.GetBytes("ねこ\nいぬ")));
                Assert.Equal("shift_jis", Detect("sjis.txt", Encoding.GetEncoding("shift_jis").GetBytes("ねこ\nいぬ")));
                // Plain ASCII with no BOM is expected to come back as UTF-8.
                Assert.Equal("utf-8", Detect("ascii.txt", Encoding.ASCII.GetBytes("cat\ndog")));
            }
        }

        [Fact]
        public void MistakesGoToTheExpectedCharacterAndCorrectionsAreCounted() => AssertMistakesAndCorrections(new TypingForm());

        internal static void AssertMistakesAndCorrections(Form form)
        {
            Open(form, "abc.txt", "abc\n", Encoding.ASCII);
            try
            {
                Key(form, Keys.Enter);
                // x in place of a is charged to a.
                Type(form, "x");
                Assert.EndsWith("ミス a1 ", Info(form));
                Backspace(form);
                // After ab, x stands where c is expected and y runs past it; both are charged to
                // c, giving c2.
                Type(form, "abxy");
                Assert.EndsWith("ミス a1 c2 ", Info(form));
                // Delete removing y and Backspace removing x add two corrections to the first
                // Backspace, making 3.
                Key(form, Keys.Delete, "abx");
                Backspace(form);
                Assert.Contains("訂正 3", Info(form));
                Type(form, "c");
                Assert.Equal("START:Enter", Display(form));
                Assert.Contains("訂正 3\nミス a1 c2 \n", Report(form));
            }
            finally { form.Close(); }
        }

        [Fact]
        public void ARoundEndedBySkipIsRecordedWithItsSpeed() => AssertSkipEndsTheRound(new TypingForm());

        internal static void AssertSkipEndsTheRound(Form form)
        {
            Open(form, "skip.txt", "abc\nde\nfg\n", Encoding.ASCII);
            try
            {
                Key(form, Keys.Enter);
                Key(form, Keys.Alt | Keys.Right);
                // The line is read from the screen because TypingRForm shuffles the order.
                string second = Display(form);
                // Six wrong characters follow the right first one, and six Backspaces remove them
                // before the rest is typed.
                Type(form, second[0] + "wxyzvu");
                Backspace(form, 6);
                Type(form, second.Substring(1));
                Ui.Call(form, "SkipLine_Click", null, EventArgs.Empty);
                Assert.Equal("START:Enter", Display(form));
                // Alt+Right and the SkipLine command are each expected to count as a skip, giving
                // Skip2.
                Assert.Matches(@"Skip2  速度 [1-9]\d*字/分  正確率 0\.0%$", Info(form));
                string[] report = Report(form).Split('\n');
                // Report lines six to eight hold the skip count, the speed and the accuracy.
                Assert.Equal("スキップ 2", report[5]);
                Assert.Matches(@"^入力速度 [1-9]\d*字/分$", report[6]);
                Assert.Equal("正確率 0.0%", report[7]);
            }
            finally { form.Close(); }
        }

        [Fact]
        public void ASavedSessionResumesOnItsLine() => AssertSessionRoundTrip(() => new TypingForm());

        internal static void AssertSessionRoundTrip(Func<Form> create)
        {
            string session = Ui.TempFile("継続アシスト.txt");
            var form = Open(create(), "session.txt", "ねこ\nいぬ\n", new UTF8Encoding(true));
            Key(form, Keys.Enter);
            // Either line may come first in the random form, so second is whichever line was not
            // shown.
            string first = Display(form), second = first == "ねこ" ? "いぬ" : "ねこ";
            Type(form, "x");
            Backspace(form);
            Type(form, first);
            // Waiting over a second makes the saved time at least 1 s, which the 00分0[1-9]秒
            // pattern requires after loading.
            Ui.Pump(1100);
            Ui.AnswerFileDialog(session);
            Ui.Call(form, "ContinueSave_Click", null, EventArgs.Empty);
            form.Close();

            var resumed = Ui.Show(create());
            Ui.AnswerFileDialog(session);
            Ui.Call(resumed, "ContinueLoad_Click", null, EventArgs.Empty);
            Assert.Equal(second, Display(resumed));
            // After loading, the form must be on the second line with the first line's time,
            // correction and miss restored.
            Assert.Matches(@"^00分0[1-9]秒\d  訂正 1  行 2/2 残り 1  \nミス " + first[0] + "1 $", Info(resumed));
            Type(resumed, second);
            Assert.Contains("1回目", Report(resumed));
            // Saving again after the round is finished must load back as a finished session: the
            // start prompt, with the round kept in the results.
            Ui.AnswerFileDialog(session = Ui.TempFile("継続アシスト.txt"));
            Ui.Call(resumed, "ContinueSave_Click", null, EventArgs.Empty);
            resumed.Close();

            var finished = Ui.Show(create());
            Ui.AnswerFileDialog(session);
            Ui.Call(finished, "ContinueLoad_Click", null, EventArgs.Empty);
            Assert.Equal("START:Enter", Display(finished));
            Assert.Contains("訂正 1\nミス " + first[0] + "1 \n", Report(finished));
            finished.Close();
        }
    }
}
