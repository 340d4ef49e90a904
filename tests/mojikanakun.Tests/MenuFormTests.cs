/*
 * Walks MenuForm's list with Up, Down and Return and checks that each entry opens a window with
 * the matching title.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace mojikanakun.Tests
{
    public class MenuFormTests
    {
        [Fact]
        public void DownUpWrapAndReadTheItem_EnterOpensTheChosenWindow()
        {
            var menu = Ui.Show(new MenuForm());
            try
            {
                // Up from the first entry wraps to the sixth, and Down from there wraps back to
                // the first; each move puts the entry text on the clipboard.
                Ui.KeyDown(menu, "MenuForm_KeyDown", Keys.Up);
                Assert.Equal("6. 入力練習（ランダムに）", Ui.Text(menu, "currentLabel"));
                Assert.Equal("6. 入力練習（ランダムに）", Ui.Clip());
                Ui.KeyDown(menu, "MenuForm_KeyDown", Keys.Down);
                Assert.Equal("1. どの指使うの", Ui.Clip());

                string[] titles = { "どの指使うの", "A to Zにトライ", "A to Z タイムトライアル", "記号 タイムトライアル", "入力練習（順番に）", "入力練習（ランダム）" };
                foreach (string title in titles)
                {
                    Ui.KeyDown(menu, "MenuForm_KeyDown", Keys.Return);
                    Ui.Pump();
                    // The newest entry in OpenForms is the window just opened.
                    var opened = Application.OpenForms.Cast<Form>().Last();
                    Assert.Equal(title, opened.Text);
                    opened.Close();
                    Ui.KeyDown(menu, "MenuForm_KeyDown", Keys.Down);
                }
                // Six Downs after the six openings bring the selection back to the first entry.
                Assert.Equal("1. どの指使うの", Ui.Text(menu, "currentLabel"));
            }
            finally { menu.Close(); }
        }
    }
}
