/*
 * Shows a full-screen, keyboard-driven menu of six exercises. Up and Down move the selection with
 * wraparound, Return opens the matching exercise window, and Escape closes the menu. currentIndex
 * is the shared state: the key handler changes it and the large highlight label, then DoLayout
 * repositions every control and greys the matching list entry. Each time the selection changes,
 * the entry text is copied to the clipboard. On first show, two timers copy the current entry and
 * then a fixed menu name. The menu strip is added before the labels because DoLayout places the
 * title from menuStrip.Bottom.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace mojikanakun
{
    public class MenuForm : Form
    {
        /// <summary>
        /// The order of this array is the order of the switch in the Return handler, so reordering
        /// entries changes which window each entry opens.
        /// </summary>
        string[] items = new string[]
        {
            "1. どの指使うの",
            "2. A to Zにトライ",
            "3. A to Z タイムトライアル",
            "4. 記号 タイムトライアル",
            "5. 入力練習（順番に）",
            "6. 入力練習（ランダムに）"
        };

        /// <summary>
        /// Kept in 0..items.Length-1 by the modulo arithmetic in the key handler, and read by
        /// DoLayout to grey the selected list entry.
        /// </summary>
        int currentIndex = 0;

        Label title = null;
        Label currentLabel = null;
        Panel underlinePanel = null;

        /// <summary>
        /// Starts empty rather than null, and InitializeLabels replaces it with one label per
        /// entry.
        /// </summary>
        Label[] otherLabels = Array.Empty<Label>();
        MenuStrip menuStrip = null;

        /// <summary>
        /// DoLayout uses this inset for the highlight label's right shift, the underline's
        /// shortening and the list labels' inner width.
        /// </summary>
        int frameLeftMargin = 20;

        public MenuForm()
        {
            Text = "もじかなくん メニュー";
            WindowState = FormWindowState.Maximized;
            BackColor = Color.DarkBlue;
            // Lets the form's KeyDown see arrow, Return and Escape keys before any focused child
            // control handles them.
            KeyPreview = true;

            // メニューを先に追加して上詰めを確保
            InitializeMenuStrip();

            InitializeLabels();

            // 表示時にレイアウト
            Load += (s, e) => DoLayout();
            // フォーム表示後にスピーチ（少し遅延して確実に発読）
            Shown += MenuForm_Shown;

            KeyDown += MenuForm_KeyDown;
            // All positions are derived from ClientSize.Width, so the layout is redone on every
            // resize.
            Resize += (s, e) => DoLayout();
        }

        /// <summary>
        /// Each dropdown enlarges its items to 26pt while it is open and restores their previous
        /// font when it closes.
        /// </summary>
        void InitializeMenuStrip()
        {
            menuStrip = MenuHelper.CreateMenuStrip();
            menuStrip.BackColor = Color.DarkBlue;
            menuStrip.ForeColor = Color.White;

            var fileMenu = new ToolStripMenuItem("ファイル(&F)");
            var exit = new ToolStripMenuItem("終了(&X)");
            exit.Click += (s2, e2) => Close();
            fileMenu.DropDownItems.Add(exit);

            // ヘルプメニューを追加（著作権表示の項目）
            var helpMenu = new ToolStripMenuItem("ヘルプ(&H)");
            var helpItem = new ToolStripMenuItem("© 2002-2025 T. Sample, All Rights Reserved.");
            helpMenu.DropDownItems.Add(helpItem);

            menuStrip.Items.Add(fileMenu);
            fileMenu.DropDownOpening += (s, e) =>
            {
                foreach (ToolStripItem it in fileMenu.DropDownItems)
                {
                    // Tag holds the original Font so that DropDownClosed can put it back.
                    it.Tag = it.Font;
                    it.Font = new Font(it.Font.FontFamily, 26f);
                }
            };
            fileMenu.DropDownClosed += (s, e) =>
            {
                foreach (ToolStripItem it in fileMenu.DropDownItems)
                {
                    // The pattern match skips any item whose Tag is not a Font.
                    if (it.Tag is Font f) it.Font = f;
                }
            };

            // ヘルプをメニューに追加
            menuStrip.Items.Add(helpMenu);
            helpMenu.DropDownOpening += (s, e) =>
            {
                foreach (ToolStripItem it in helpMenu.DropDownItems)
                {
                    it.Tag = it.Font;
                    it.Font = new Font(it.Font.FontFamily, 26f);
                }
            };
            helpMenu.DropDownClosed += (s, e) =>
            {
                foreach (ToolStripItem it in helpMenu.DropDownItems)
                {
                    if (it.Tag is Font f) it.Font = f;
                }
            };

            // 先に Controls に追加して MainMenuStrip に設定する
            Controls.Add(menuStrip);
            // DoLayout positions the title from menuStrip.Bottom, so the strip has to be in the
            // form's Controls first.
            MainMenuStrip = menuStrip;
        }

        /// <summary>
        /// List labels get only colour and alignment here, and DoLayout fills in their text, font,
        /// size and position.
        /// </summary>
        void InitializeLabels()
        {
            title = new Label
            {
                Text = "もじかなくん",
                ForeColor = Color.Yellow,
                Font = new Font("Meiryo", 40f, FontStyle.Bold),
                AutoSize = true
            };
            Controls.Add(title);

            currentLabel = new Label
            {
                Text = items[0],
                BackColor = Color.Black,
                ForeColor = Color.Yellow,
                Font = new Font("Meiryo", 35f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };
            Controls.Add(currentLabel);

            underlinePanel = new Panel
            {
                Height = 3,
                BackColor = Color.White
            };
            Controls.Add(underlinePanel);

            // There is one list label per entry, so the selected entry also stays in the list.
            otherLabels = new Label[items.Length];
            for (int i = 0; i < otherLabels.Length; i++)
            {
                otherLabels[i] = new Label
                {
                    ForeColor = Color.White,
                    Font = new Font("Meiryo", 30f, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleCenter
                };
                Controls.Add(otherLabels[i]);
            }
        }

        /// <summary>
        /// Lays out from top to bottom: the title is centred 20px below the menu, then the
        /// highlight label, the underline and the stacked list. The frame width is the widest entry
        /// at 30pt plus 2×20 margin plus 100, capped at the client width minus 20. For example, a
        /// widest entry of 500px in a 1920px client gives frameW 640 and centerX 640.
        /// </summary>
        void DoLayout()
        {
            int clientW = ClientSize.Width;

            title.Location = new Point((clientW - title.Width) / 2, menuStrip.Bottom + 20);

            using (Graphics g = CreateGraphics())
            {
                // The height is the line height of the 35pt font rounded up, plus 20px of padding.
                int h0 = (int)Math.Ceiling(currentLabel.Font.GetHeight(g)) + 20;
                int maxTextW = items.Max(text => TextRenderer.MeasureText(text, new Font("Meiryo", 30f, FontStyle.Bold)).Width);
                int frameW = Math.Min(clientW - 20, maxTextW + frameLeftMargin * 2 + 100);

                int centerX = (clientW - frameW) / 2;

                currentLabel.Width = frameW;
                currentLabel.Height = h0;
                // The label keeps the full frame width but is shifted 20px right of the centred
                // frame. The list labels below share this left edge and are 40px narrower.
                currentLabel.Location = new Point(centerX + frameLeftMargin, title.Bottom + 20);

                // 下線はラベルと同じ X 座標で少し短く配置
                underlinePanel.Width = currentLabel.Width - (frameLeftMargin * 2);
                // The underline sits flush under the highlight label, starting at the same X
                // coordinate.
                underlinePanel.Location = new Point(currentLabel.Left, currentLabel.Bottom);

                int otherFontSize = 30;
                int spacing = 0; // 子ラベル間の間隔
                int extraV = 10; // 高さの余白
                int yNext = underlinePanel.Bottom + 20; // 下線の少し下から始める
                for (int i = 0; i < otherLabels.Length; i++)
                {
                    Font f = new Font("Meiryo", otherFontSize, FontStyle.Bold);
                    int h = (int)Math.Ceiling(f.GetHeight(g)) + extraV;
                    int fixedInner = frameW - (frameLeftMargin * 2);
                    int fixedLeft = centerX + frameLeftMargin;

                    otherLabels[i].Font = f;
                    otherLabels[i].Width = fixedInner;
                    otherLabels[i].Height = h;
                    otherLabels[i].Text = items[i];
                    // The selected entry is greyed instead of removed, so the list keeps a fixed
                    // order and fixed positions.
                    otherLabels[i].ForeColor = (i == currentIndex) ? Color.Gray : Color.White;
                    otherLabels[i].Location = new Point(fixedLeft, yNext);

                    // spacing is 0, so the labels touch. Each row advances by the 30pt line height
                    // plus 10px.
                    yNext += h + spacing;
                }
            }
        }

        /// <summary>
        /// Any clipboard exception is swallowed, for example when another process holds the
        /// clipboard, so key navigation carries on.
        /// </summary>
        void ReadMenuWithClipboard(string text)
        {
            // クリップボード経由で朗読する
            try
            {
                Clipboard.Clear();
                Clipboard.SetText(text);
                // 読み上げは Windows のクリップボード監視 or 外部プログラム依存
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each one-shot timer stops and disposes itself on its first Tick. The Forms timer ticks
        /// on the UI thread, which the Clipboard calls require.
        /// </summary>
        void MenuForm_Shown(object sender, EventArgs e)
        {
            // 表示直後に確実に発読させるため少し待ってから発読する
            Timer t = new Timer();
            t.Interval = 250;
            t.Tick += (s, args) =>
            {
                t.Stop();
                t.Dispose();
                // Takes the entry text from currentIndex, so if the user moved before the first
                // tick, the moved-to entry is the one copied.
                currentLabel.Text = items[currentIndex];
                try
                {
                    Clipboard.Clear();
                    Clipboard.SetText(currentLabel.Text);
                }
                catch
                {
                }

                // クリップボードを短時間保持してからメニュー名に差し替える
                Timer t2 = new Timer();
                t2.Interval = 200;
                t2.Tick += (s2, e2) =>
                {
                    t2.Stop();
                    t2.Dispose();
                    try
                    {
                        Clipboard.Clear();
                        Clipboard.SetText("もじかなくんメニュー");
                    }
                    catch
                    {
                    }
                };
                t2.Start();
            };
            t.Start();
        }

        void MenuForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Down)
            {
                // Wraps forward: from index 5, Down goes to 0.
                currentIndex = (currentIndex + 1) % items.Length;
                currentLabel.Text = items[currentIndex];
                DoLayout();
                // クリップボード経由で朗読
                ReadMenuWithClipboard(currentLabel.Text);
                // Marks the arrow key as handled so it is not processed further.
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Up)
            {
                // Adding items.Length keeps the value non-negative before the modulo: from 0,
                // (0-1+6)%6 gives 5.
                currentIndex = (currentIndex - 1 + items.Length) % items.Length;
                currentLabel.Text = items[currentIndex];
                DoLayout();
                // クリップボード経由で朗読
                ReadMenuWithClipboard(currentLabel.Text);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Return)
            {
                // Each Return opens a new non-modal window while the menu stays open, so repeated
                // presses open more instances.
                switch (currentIndex)
                {
                    case 0:
                        new FingerForm().Show();
                        break;
                    case 1:
                        new AtoZForm().Show();
                        break;
                    case 2:
                        new AtoZRForm().Show();
                        break;
                    case 3:
                        new SymbolsForm().Show();
                        break;
                    case 4:
                        new TypingForm().Show();
                        break;
                    case 5:
                        new TypingRForm().Show();
                        break;
                    default:
                        MessageBox.Show(items[currentIndex] + " はまだ準備中です", "情報");
                        break;
                }
            }
            else if (e.KeyCode == Keys.Escape)
            {
                // Because this form is the one passed to Application.Run, closing it ends the
                // application.
                Close();
            }
        }
    }
}
