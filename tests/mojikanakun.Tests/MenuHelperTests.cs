/*
 * Checks that plain letters typed in a drill window are not taken as menu access keys.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace mojikanakun.Tests
{
    public class MenuHelperTests
    {
        [Fact]
        public void APlainLetterOpensNoMenuInADrillWindow()
        {
            var form = Ui.Show(new AtoZForm());
            try
            {
                var menu = Ui.Get<MenuStrip>(form, "menuStrip");
                var fileMenu = (ToolStripMenuItem)menu.Items[0];
                var before = Application.OpenForms.Cast<Form>().ToList();
                // Mono はメニューのアクセスキーを、フォームの ProcessDialogChar から届ける
                foreach (char c in "fsh")
                    Assert.False((bool)Ui.Call(form, "ProcessDialogChar", c));
                // ProcessDialogChar must return false for every letter, and after pumping no
                // dropdown and no new window may have appeared.
                Ui.Pump();
                Assert.False(fileMenu.DropDown.Visible);
                Assert.Equal(before, Application.OpenForms.Cast<Form>());
            }
            finally { form.Close(); }
        }
    }
}
