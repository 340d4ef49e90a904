/*
 * Exercises FingerForm by calling its KeyPress and KeyDown handlers and clicking its menu items,
 * then checks the key shown, the finger guide, the clipboard and the help window. Each test closes
 * its form in finally.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace mojikanakun.Tests
{
    public class FingerFormTests
    {
        /// <summary>
        /// Characters go through the KeyPress handler, so symbols such as ? and ] arrive as typed
        /// characters, not key codes.
        /// </summary>
        static void Press(FingerForm form, char c) => Ui.Call(form, "FingerForm_KeyPress", form, new KeyPressEventArgs(c));

        /// <summary>
        /// Finds a menu by its exact text, then the first item under it whose text starts with the
        /// given prefix.
        /// </summary>
        static ToolStripItem MenuItem(FingerForm form, string menu, string item) =>
            Ui.Get<MenuStrip>(form, "menuStrip").Items.Cast<ToolStripMenuItem>().First(m => m.Text == menu)
                .DropDownItems.Cast<ToolStripItem>().First(i => i.Text.StartsWith(item));

        [Fact]
        public void TheRightKeyMovesOnAndTheGuideCanBeTurnedOff_PressToKnowShowsAnyKey()
        {
            var form = Ui.Show(new FingerForm());
            try
            {
                Assert.Equal("F", Ui.Text(form, "lblKey"));
                Assert.Equal("左 人差し指 ホーム", Ui.Text(form, "lblGuide"));
                // The right key moves the target from F to R, and the new key is put on the
                // clipboard.
                Press(form, 'f');
                Assert.Equal("R", Ui.Text(form, "lblKey"));
                Assert.Equal("R", Ui.Clip());
                Assert.Equal("左 人差し指 上", Ui.Text(form, "lblGuide"));

                MenuItem(form, "設定1(&A)", "指ガイド切替").PerformClick();
                // With the guide switched off, the guide label's text is empty.
                Assert.Equal("", Ui.Text(form, "lblGuide"));

                // Press-to-know mode shows a prompt until a key is pressed; the guide is turned
                // back on so each pressed character's guide can be checked.
                MenuItem(form, "設定2(&S)", "押せばわかる").PerformClick();
                Assert.Equal("何か文字・記号を押して", Ui.Text(form, "lblGuide"));
                MenuItem(form, "設定1(&A)", "指ガイド切替").PerformClick();
                // Any character is accepted here: ? gets a shift plus bottom row guide, ] a home
                // row one and = a shift plus number row one, all for the right little finger.
                Press(form, '?');
                Assert.Equal("?", Ui.Text(form, "lblKey"));
                Assert.Equal("右 小指 シフト＋下", Ui.Text(form, "lblGuide"));
                Press(form, ']');
                Assert.Equal("右 小指 ホーム段", Ui.Text(form, "lblGuide"));
                Press(form, '=');
                Assert.Equal("右 小指 シフト＋数字段", Ui.Text(form, "lblGuide"));

                MenuItem(form, "設定2(&S)", "標準スタイル").PerformClick();
                // Switching back to the standard style restarts the drill on F.
                Assert.Equal("F", Ui.Text(form, "lblKey"));
            }
            finally { form.Close(); }
        }

        [Fact]
        public void AWrongKeyStays_CtrlGTogglesTheGuide()
        {
            var form = Ui.Show(new FingerForm());
            try
            {
                Press(form, 'j');
                Assert.Equal("F", Ui.Text(form, "lblKey"));

                // Ctrl+G goes through KeyDown and toggles the guide off and back on without moving
                // the target from F.
                Ui.KeyDown(form, "FingerForm_KeyDown", Keys.Control | Keys.G);
                Assert.Equal("", Ui.Text(form, "lblGuide"));
                Assert.Equal("F", Ui.Text(form, "lblKey"));
                Ui.KeyDown(form, "FingerForm_KeyDown", Keys.Control | Keys.G);
                Assert.Equal("左 人差し指 ホーム", Ui.Text(form, "lblGuide"));
            }
            finally { form.Close(); }
        }

        [Fact]
        public void PressToKnowMapsTheYenKeysByKeyCode()
        {
            var form = Ui.Show(new FingerForm());
            try
            {
                MenuItem(form, "設定2(&S)", "押せばわかる").PerformClick();
                // The test expects key code 226 to be handled in KeyDown with SuppressKeyPress set
                // and to show \ with the lower yen mark guide, and 220 to give the upper yen mark
                // guide.
                var e = Ui.KeyDown(form, "FingerForm_KeyDown", (Keys)226);
                Assert.True(e.SuppressKeyPress);
                Assert.Equal("\\", Ui.Text(form, "lblKey"));
                Assert.Equal("右 小指 下段の円マーク", Ui.Text(form, "lblGuide"));
                Ui.KeyDown(form, "FingerForm_KeyDown", (Keys)220);
                Assert.Equal("右 小指 上段の円マーク", Ui.Text(form, "lblGuide"));
            }
            finally { form.Close(); }
        }

        [Fact]
        public void HelpOpensItsWindowAndEscapeClosesIt()
        {
            var form = Ui.Show(new FingerForm());
            try
            {
                Ui.Get<MenuStrip>(form, "menuStrip").Items.Cast<ToolStripItem>().First(i => i.Text == "ヘルプ(&H)").PerformClick();
                // Pumping lets the help window appear before OpenForms is searched for it.
                Ui.Pump();
                var help = Application.OpenForms.Cast<Form>().Single(f => f.Text == "ヘルプ");
                var box = Ui.Find<TextBox>(help);
                Assert.Contains("どの指使うの", box.Text);
                box.Focus();
                // Escape is sent to the text box's own OnKeyDown; after pumping, the help window
                // must be gone from OpenForms.
                Ui.Call(box, "OnKeyDown", new KeyEventArgs(Keys.Escape));
                Ui.Pump();
                Assert.DoesNotContain(help, Application.OpenForms.Cast<Form>());
            }
            finally { form.Close(); }
        }
    }
}
