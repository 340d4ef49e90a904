/*
 * Builds a menu bar with a dark blue look whose access keys work only while Alt is held.
 * CreateMenuStrip makes an AltMnemonicMenuStrip, sets its font and colors, and attaches
 * BlueMenuRenderer, which paints the strip and item backgrounds, picks the text color by selection
 * and draws no border.
 */
using System.Drawing;
using System.Windows.Forms;

public class BlueMenuRenderer : ToolStripProfessionalRenderer
{
    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        e.Graphics.FillRectangle(Brushes.MidnightBlue, e.AffectedBounds);
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        // Item backgrounds are drawn in the item's own coordinates, so the fill starts at the
        // origin rather than at the item's position on the strip.
        Rectangle bounds = new Rectangle(Point.Empty, e.Item.Size);

        if (e.Item.Selected)
        {
            // 選択時の背景色（黒）
            e.Graphics.FillRectangle(Brushes.Black, bounds);
        }
        else
        {
            // 非選択時の背景色（ミッドナイトブルー）
            e.Graphics.FillRectangle(Brushes.MidnightBlue, bounds);
        }
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // 選択時のテキスト色を黄色、非選択時を白に設定
        e.TextColor = e.Item.Selected ? Color.Yellow : Color.White;

        // 標準のテキスト描画処理を呼び出してテキストを描画
        base.OnRenderItemText(e);
    }

    // メニューボーダーの描画をオーバーライドして、枠線を非表示にする
    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        // 何も描画しないことで、メニュー枠線が表示されなくなる
    }
}

// アクセスキー（&F など）は Alt を押している間だけ受け付けるメニューバー
public class AltMnemonicMenuStrip : MenuStrip
{
    protected override bool ProcessMnemonic(char charCode)
    {
        // Returning false leaves the key unhandled, so a plain letter press without Alt does not
        // trigger a menu item.
        if ((Control.ModifierKeys & Keys.Alt) != Keys.Alt) return false;
        return base.ProcessMnemonic(charCode);
    }
}

public static class MenuHelper
{
    public static MenuStrip CreateMenuStrip()
    {
        var menuStrip = new AltMnemonicMenuStrip
        {
            Font = new Font("Meiryo", 14)
        };

        // メニューバー全体の背景色と文字色
        menuStrip.BackColor = Color.SteelBlue;
        menuStrip.ForeColor = Color.White;

        // カスタムレンダラの適用
        menuStrip.Renderer = new BlueMenuRenderer();

        return menuStrip;
    }

}
