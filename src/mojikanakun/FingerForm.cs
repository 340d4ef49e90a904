/*
 * Runs a full-screen typing drill that shows one key at a time with the hand, finger and row used
 * to press it, and copies each announced text to the clipboard. SetStyle rebuilds keySequence and
 * resets currentIndex. In the standard style, KeyPress steps through a fixed sequence and advances
 * only on the expected key; in the other style, any recognised key jumps straight to its entry.
 * AnnounceCurrentKey fills the labels, calls UpdateDisplay to size and place them, and copies the
 * key and then, after 500 ms, the guide. KeyDown handles Ctrl+G and tells the two backslash keys
 * apart, which KeyPress cannot do.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace mojikanakun
{
    public class FingerForm : Form
    {
        /// <summary>
        /// lblGuide shows hand and row, lblKey shows the key itself, and lblHint shows the fixed
        /// shortcut hint in the bottom-left corner.
        /// </summary>
        private Label lblGuide, lblKey, lblHint;
        private MenuStrip menuStrip = null;
        private bool showGuide = true;
        private bool standardStyle = true;
        /// <summary>
        /// Index into keySequence that every display path reads directly. It stays in range because
        /// SetStyle resets it to 0, and later updates only assign a FindIndex result of 0 or more
        /// or a value modulo Count.
        /// </summary>
        private int currentIndex = 0;

        // 共通キーリスト
        private List<(string Key, string Hand, string Position)> baseKeySequence = new()
        {
            ("F", "左 人差し指", "ホーム"), ("R", "左 人差し指", "上"), ("V", "左 人差し指", "下"), ("G", "左 人差し指", "ホーム段"), ("T", "左 人差し指", "上"), ("B", "左 人差し指", "下"),
            ("J", "右 人差し指", "ホーム"), ("U", "右 人差し指", "上"), ("M", "右 人差し指", "下"), ("H", "右 人差し指", "ホーム段"), ("Y", "右 人差し指", "上"), ("N", "右 人差し指", "下"),
            ("D", "左 中指", "ホーム"), ("E", "左 中指", "上"), ("C", "左 中指", "下"),
            ("K", "右 中指", "ホーム"), ("I", "右 中指", "上"), (",", "右 中指", "下"),
            ("S", "左 薬指", "ホーム"), ("W", "左 薬指", "上"), ("X", "左 薬指", "下"),
            ("L", "右 薬指", "ホーム"), ("O", "右 薬指", "上"), (".", "右 薬指", "下"),
            ("A", "左 小指", "ホーム"), ("Q", "左 小指", "上"), ("Z", "左 小指", "下"),
            (";", "右 小指", "ホーム"), ("P", "右 小指", "上"), ("/", "右 小指", "下"),
            ("1", "左 小指", "数字段"), ("2", "左 薬指", "数字段"), ("3", "左 中指", "数字段"), ("4", "左 人差し指", "数字段"),
            ("5", "左 人差し指", "数字段"), ("6", "右 人差し指", "数字段"), ("7", "右 人差し指", "数字段"), ("8", "右 中指", "数字段"),
            ("9", "右 薬指", "数字段"), ("0", "右 小指", "数字段"),
        };

        // 押せばわかるモードのみ使用する追加記号キー
        private List<(string Key, string Hand, string Position)> extraKeys = new()
        {
            ("!", "左 小指", "シフト＋数字段"), ("@", "右 小指", "上"), ("#", "左 中指", "シフト＋数字段"), ("$", "左 人差し指", "シフト＋数字段"),
            ("%", "左 人差し指", "シフト＋数字段"), ("&", "右 人差し指", "シフト＋数字段"), ("'", "右 人差し指", "シフト＋数字段"), ("^", "右 小指", "数字段"),
            ("*", "右 小指", "シフト＋ホーム段"), ("(", "右 中指", "シフト＋数字段"), (")", "右 薬指", "シフト＋数字段"), ("_", "右 小指", "シフト＋下"),
            ("+", "右 小指", "シフト＋ホーム段"), (":", "右 小指", "ホーム段"), ("|", "右 小指", "シフト＋数字段"), ("\"", "左 薬指", "シフト＋数字段"),
            ("UpperBackslashKey", "右 小指", "上段の円マーク"), ("LowerBackslashKey", "右 小指", "下段の円マーク"), ("<", "右 中指", "シフト＋下"), (">", "右 薬指", "シフト＋下"),
            ("?", "右 小指", "シフト＋下"), ("{", "右 小指", "シフト＋上"), ("}", "右 小指", "シフト＋ホーム段"), ("[", "右 小指", "上段"),
            ("]", "右 小指", "ホーム段"), ("-", "右 小指", "数字段"), ("`", "右 小指", "シフト＋上段"), ("=", "右 小指", "シフト＋数字段"),
            ("~", "右 小指", "シフト＋数字段")
        };

        /// <summary>
        /// Empty until SetStyle runs in the constructor; the Shown handler and UpdateDisplay both
        /// index into it, so SetStyle must run before either.
        /// </summary>
        private List<(string Key, string Hand, string Position)> keySequence = new();
        /// <summary>
        /// True in key-press mode until the first recognised key arrives; while it is set,
        /// UpdateDisplay shows the prompt instead of the current entry.
        /// </summary>
        private bool waitingForKeyPress = false;

        public FingerForm()
        {
            Text = "どの指使うの";
            BackColor = Color.Black;
            ForeColor = Color.White;
            WindowState = FormWindowState.Maximized;
            KeyPreview = true;
            // The menu must exist before any layout, because UpdateDisplay places the labels below
            // menuStrip.Height.
            CreateMenu();

            lblGuide = new Label { ForeColor = Color.White, TextAlign = ContentAlignment.MiddleCenter, AutoSize = true, UseMnemonic = false };
            Controls.Add(lblGuide);
            lblKey = new Label { ForeColor = Color.Yellow, TextAlign = ContentAlignment.MiddleCenter, AutoSize = true, UseMnemonic = false };
            Controls.Add(lblKey);
            lblHint = new Label { ForeColor = Color.White, Text = "Ctrl+G：指ガイドなし/あり", TextAlign = ContentAlignment.BottomLeft, AutoSize = true };
            Controls.Add(lblHint);

            // Must come after the labels are created, since it writes their text and fills
            // keySequence.
            SetStyle(true);
            Resize += FingerForm_Resize;
            KeyPress += FingerForm_KeyPress;
            KeyDown += FingerForm_KeyDown;

            // On first show, the guide is copied at once and the key 500 ms later by a one-shot
            // timer that disposes itself. This is the reverse of the order AnnounceCurrentKey
            // uses.
            Shown += (s, e) =>
            {
                var (key, hand, pos) = keySequence[currentIndex];
                lblKey.Text = key; lblGuide.Text = hand + " " + pos;
                try { Clipboard.SetText(lblGuide.Text); } catch { }
                var delay = new Timer { Interval = 500 };
                delay.Tick += (s2, e2) => { try { Clipboard.SetText(key); } catch { }; delay.Stop(); delay.Dispose(); };
                delay.Start();
            };
        }
        private void FingerForm_Resize(object sender, EventArgs e) => UpdateDisplay();

        private void CreateMenu()
        {
            menuStrip = MenuHelper.CreateMenuStrip();

            // ファイルメニュー
            var fileMenu = new ToolStripMenuItem("ファイル(&X)");
            fileMenu.DropDownItems.Add("終了(&X)", null, (s, e) => Close());

            // 設定2 メニュー（スタイルモード切替）
            var settingsMenu = new ToolStripMenuItem("設定2(&S)");
            settingsMenu.DropDownItems.Add("押せばわかる(&O)", null, (s, e) => SetStyle(false));
            settingsMenu.DropDownItems.Add("標準スタイル(&H)", null, (s, e) => SetStyle(true));

            // 設定1 メニュー（指ガイド表示切替）
            var actionMenu = new ToolStripMenuItem("設定1(&A)");
            // The Ctrl+G text after the tab is only a label; the key itself is caught in
            // FingerForm_KeyDown, and both paths flip the same flag.
            var toggleGuideItem = new ToolStripMenuItem("指ガイド切替(&G)\tCtrl+G", null, (s, e) => {
                showGuide = !showGuide;
                UpdateDisplay();
            });
            actionMenu.DropDownItems.Add(toggleGuideItem);

            // メニューへの追加
            menuStrip.Items.Add(fileMenu);
            menuStrip.Items.Add(settingsMenu);
            menuStrip.Items.Add(actionMenu);

            // サブメニュー開閉でフォント拡張・復元
            fileMenu.DropDownOpening += (s, e) => {
                // Each item's current font is saved in Tag before it is enlarged to 26 pt, so
                // DropDownClosed can put it back; the other two menus repeat this pair.
                foreach (ToolStripItem item in fileMenu.DropDownItems) { item.Tag = item.Font; item.Font = new Font(item.Font.FontFamily, 26f); }
            };
            fileMenu.DropDownClosed += (s, e) => {
                foreach (ToolStripItem item in fileMenu.DropDownItems) { if (item.Tag is Font f) item.Font = f; }
            };
            menuStrip.Items.Add(settingsMenu);
            settingsMenu.DropDownOpening += (s, e) => {
                foreach (ToolStripItem item in settingsMenu.DropDownItems) { item.Tag = item.Font; item.Font = new Font(item.Font.FontFamily, 26f); }
            };
            settingsMenu.DropDownClosed += (s, e) => {
                foreach (ToolStripItem item in settingsMenu.DropDownItems) { if (item.Tag is Font f) item.Font = f; }
            };
            actionMenu.DropDownOpening += (s, e) => {
                foreach (ToolStripItem item in actionMenu.DropDownItems) { item.Tag = item.Font; item.Font = new Font(item.Font.FontFamily, 26f); }
            };
            actionMenu.DropDownClosed += (s, e) => {
                foreach (ToolStripItem item in actionMenu.DropDownItems) { if (item.Tag is Font f) item.Font = f; }
            };

            // ビジュアル設定
            menuStrip.BackColor = Color.DarkBlue;
            menuStrip.ForeColor = Color.White;

            // フォームにメニュー追加
            MainMenuStrip = menuStrip;
            Controls.Add(menuStrip);

            // ヘルプメニュー
            var helpMenu = new ToolStripMenuItem("ヘルプ(&H)", null, (s, e) => {
                // Each click opens a new, non-modal, maximised help window that shares no state
                // with this form.
                var helpForm = new Form
                {
                    Text = "ヘルプ",
                    WindowState = FormWindowState.Maximized,
                    StartPosition = FormStartPosition.CenterScreen
                };

                var textBox = new TextBox
                {
                    Multiline = true,
                    Dock = DockStyle.Fill,
                    ScrollBars = ScrollBars.Vertical,
                    ReadOnly = true,
                    BackColor = Color.Black,
                    ForeColor = Color.White,
                    Font = new Font("Meiryo", 26f, FontStyle.Regular),
                    Text =
"\r\n" +
">>Escでヘルプ終了<<\r\n\r\n" +
"どの指使うの\r\nキーの位置、使用する指の練習が目的です。\r\n" +
"表示される指ガイドに従って、アルファベット、記号、数字キーを押してください。押すと次に押すべきキーが表示されます。\r\n" +
"Ctrl+Gで指ガイド表示のあり／なしが切り替えられます。（設定1でも可能）\r\n\r\n" +
"設定2で「おせばわかる」モードへ\r\n" +
"ここでは、文字、記号、数字キーを押すと、そのキーの名称、位置、使用する指が表示されます。シフトを必要とするものも表示されます。\r\n" +
"TabやAltなどの機能キーは含まれません。このようなキーの練習にはPC-Talkerのキーガイドが便利です。\r\n\r\n" +
">Escでヘルプ終了<<\r\n                "
                };
                KeyPreview = true;

                // Places the caret at the start with nothing selected, so the read-only text opens
                // at the top.
                textBox.SelectionStart = 0;
                textBox.SelectionLength = 0;
                helpForm.Controls.Add(textBox);

                helpForm.KeyDown += (s2, e2) => {
                    if (e2.KeyCode == Keys.Escape)
                    {
                        helpForm.Close();
                    }
                };

                // Escape is caught on the text box, which fills the window and takes the keys, and
                // is marked handled there.
                textBox.KeyDown += (s2, e2) => {
                    if (e2.KeyCode == Keys.Escape)
                    {
                        helpForm.Close();
                        e2.Handled = true;
                    }
                };

                helpForm.Show();
            });
            menuStrip.Items.Add(helpMenu);
        }

        private void SetStyle(bool isStandard)
        {
            standardStyle = isStandard;
            // A new list is built on each call. Standard style uses the 40 base entries; key-press
            // mode appends the 29 extras, giving 69, and because base entries come first,
            // FindIndex finds them first.
            keySequence = standardStyle ? new List<(string, string, string)>(baseKeySequence) : new List<(string, string, string)>(baseKeySequence.Concat(extraKeys));
            currentIndex = 0;

            // Key-press mode starts with no key shown and copies the prompt instead.
            if (!standardStyle)
            {
                waitingForKeyPress = true;
                lblGuide.Text = "何か文字・記号を押して";
                lblKey.Text = "";
                UpdateDisplay();
                SpeakText(lblGuide.Text);
            }
            else
            {
                waitingForKeyPress = false;
                AnnounceCurrentKey();
            }
        }

        private void AutoScaleFont()
        {
            // Example: a 1920×1080 client area gives keySize 1080/7 ≈ 154.3, guide ≈ 38.6 and hint
            // ≈ 34.3. A minimised window gives 0, and the early return avoids building a Font of
            // size 0, which the Font constructor rejects.
            float keySize = Math.Min(ClientSize.Width, ClientSize.Height) / 7f;
            if (keySize <= 0) return;
            float guideSize = keySize / 4f;
            float hintSize = keySize / 4.5f;
            lblKey.Font = new Font("Meiryo", keySize, FontStyle.Regular);
            lblGuide.Font = new Font("Meiryo", guideSize, FontStyle.Bold);
            lblHint.Font = new Font("Meiryo", hintSize, FontStyle.Bold);
        }

        /// <summary>
        /// Fonts are set first, then text, then positions, because the AutoSize label widths used
        /// for centring depend on both font and text.
        /// </summary>
        private void UpdateDisplay()
        {
            AutoScaleFont();
            var (key, hand, pos) = keySequence[currentIndex];
            if (waitingForKeyPress)
            {
                lblKey.Text = "";  
                lblGuide.Text = "何か文字・記号を押して";
            }
            else
            {
                // The two backslash entry names are shown as a plain backslash.
                lblKey.Text = key switch
                {
                    "UpperBackslashKey" => "\\",
                    "LowerBackslashKey" => "\\",
                    _ => key
                };
                lblGuide.Text = showGuide ? hand + " " + pos : "";
            }

            // The guide sits 60 px below the menu, the key 50 px below the guide's bottom, and the
            // hint 30 px from the bottom-left corner.
            int menuBottom = menuStrip.Height;

            lblGuide.Location = new Point((ClientSize.Width - lblGuide.Width) / 2, menuBottom + 60);
            lblKey.Location = new Point((ClientSize.Width - lblKey.Width) / 2, lblGuide.Bottom + 50);
            lblHint.Location = new Point(30, ClientSize.Height - lblHint.Height - 30);

        }

        private void FingerForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.G)
            {
                showGuide = !showGuide;
                UpdateDisplay();
                e.Handled = true;
                return;
            }

            if (!standardStyle)
            {
                string targetKey = null;

                // Oem5 maps to the upper backslash entry and OemBackslash to the lower one. These
                // names exist only among the extra keys, so this matters only in key-press mode.
                if (e.KeyCode == Keys.Oem5)
                {
                    targetKey = "UpperBackslashKey";
                }
                else if (e.KeyCode == Keys.OemBackslash || e.KeyCode == Keys.Oem5)
                {
                    targetKey = "LowerBackslashKey";
                }

                if (targetKey != null)
                {
                    waitingForKeyPress = false;

                    int newIndex = keySequence.FindIndex(k => k.Key.Equals(targetKey, System.StringComparison.Ordinal));
                    if (newIndex >= 0)
                    {
                        currentIndex = newIndex;
                        AnnounceCurrentKey();
                        // Suppressing the KeyPress stops the backslash character from reaching
                        // FingerForm_KeyPress, which would always pick the upper entry and
                        // overwrite the lower one chosen here.
                        e.SuppressKeyPress = true;
                    }
                }
            }
        }

        private void FingerForm_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Ctrl combinations such as Ctrl+G also raise KeyPress with a control character;
            // returning here keeps them from being copied or counted.
            if (ModifierKeys.HasFlag(Keys.Control)) return;

            string pressedKey = e.KeyChar.ToString();
            // The raw character is copied before any check, so wrong keys are copied too.
            SpeakText(pressedKey);

            if (standardStyle)
            {
                var (expected, _, _) = keySequence[currentIndex];
                // The comparison ignores case, so "f" matches "F". After "0" at index 39, (39 + 1)
                // % 40 wraps to 0, which is "F".
                if (pressedKey.Equals(expected, System.StringComparison.OrdinalIgnoreCase))
                    currentIndex = (currentIndex + 1) % keySequence.Count;
            }
            else
            {
                int newIndex = -1;

                // The character alone cannot show which backslash key was pressed, so this
                // defaults to the upper entry; physical keys already matched in KeyDown never
                // reach here.
                if (pressedKey == "\\") // 押されたのが円マーク
                {
                    newIndex = keySequence.FindIndex(k => k.Key.Equals("UpperBackslashKey", StringComparison.Ordinal));
                }
                else
                {
                    newIndex = keySequence.FindIndex(k => k.Key.Equals(pressedKey, StringComparison.OrdinalIgnoreCase));
                }

                // An unrecognised character leaves currentIndex and waitingForKeyPress unchanged.
                if (newIndex >= 0)
                {
                    waitingForKeyPress = false;
                    currentIndex = newIndex;
                }
            }
            // Runs on every key. In standard style, a wrong key re-announces the same key; while
            // still waiting, UpdateDisplay puts the prompt back and the delayed copy repeats it.
            AnnounceCurrentKey();
        }
        private void AnnounceCurrentKey()
        {
            var (key, hand, pos) = keySequence[currentIndex];
            lblKey.Text = key switch
            {
                "UpperBackslashKey" => "\\",
                "LowerBackslashKey" => "\\",
                _ => key
            };
            // The guide text is built here as well as in UpdateDisplay, so the check below sees it
            // before UpdateDisplay runs.
            lblGuide.Text = showGuide ? hand + " " + pos : "";
            UpdateDisplay();
            SpeakText(lblKey.Text);

            // ガイドを表示する場合のみ遅延して次に読み上げ
            if (showGuide && !string.IsNullOrEmpty(lblGuide.Text))
            {
                // The timer reads lblGuide.Text when it fires, not now, so a change within 500 ms
                // is what gets copied.
                var delay = new Timer();
                delay.Interval = 500;
                delay.Tick += (s, e) =>
                {
                    SpeakText(lblGuide.Text);
                    delay.Stop();
                    delay.Dispose();
                };
                delay.Start();
            }
        }

        private void SpeakText(string text)
        {
            // Announcing is only a clipboard copy; any exception from the clipboard is discarded
            // so a failed copy does not interrupt the drill.
            try { Clipboard.SetText(text); } catch { }
        }

    }
}
