/*
 * Runs a timed typing drill over lines loaded from a text file: the file's encoding is guessed,
 * the lines are shuffled, and pressing Enter while idle or after a finished round starts a round
 * that shows one line at a time in the display box. Keystrokes in the input box are checked after
 * they land, through a short delayed callback sent back to the UI thread. Each check compares only
 * the newly added characters with the expected line and updates the shared counters for correct
 * characters, per-character mistakes, corrections and skips. When the last line is typed or
 * skipped, a RoundResult is appended, and BuildResultsText turns all rounds into a report that can
 * be shown or saved. A 100 ms timer keeps the status box current, session state can be written to
 * and restored from JSON, and lines and prompts are passed to PcTalkerHelper.Speak, which puts
 * them on the clipboard.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Media;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace mojikanakun
{
    public class TypingRForm : Form
    {
        private TextBox txtDisplay;
        private TextBox txtInput;
        private TextBox txtInfo;
        private MenuStrip menuStrip;
        private DateTime startTime;
        private System.Windows.Forms.Timer timer;
        private string lastFolder;
        /// <summary>
        /// originalLines keeps the file's order, and randomLines is the shuffled copy that
        /// currentLineIndex points into. ShuffleLines rebuilds randomLines from originalLines, so
        /// every round gets a new order of the same lines.
        /// </summary>
        private List<string> originalLines = new List<string>();
        private List<string> randomLines = new List<string>();
        /// <summary>
        /// A value of -1 with isFinished false means no round has begun yet. isFinished true means
        /// the last round ended, and Enter starts another. In both states the key handlers skip
        /// line checks because the index is outside randomLines.
        /// </summary>
        private int currentLineIndex = -1;
        private bool isFinished = false;
        private bool isSaved = false;
        /// <summary>
        /// Counts only characters that match the expected line at the same position; it is the
        /// numerator of the characters-per-minute speed.
        /// </summary>
        private int typedCharCount = 0;
        /// <summary>
        /// Keyed by the expected character at the mistyped position, not by the character actually
        /// typed, so repeated slips on the same target character across lines add up under one key.
        /// </summary>
        private Dictionary<char, int> mistakeCount = new Dictionary<char, int>();
        private int correctionCount = 0;
        private int skipCount = 0;
        private Random random = new Random();
        /// <summary>
        /// Survives new rounds and new file loads; only a session load replaces it.
        /// </summary>
        private List<RoundResult> roundResults = new List<RoundResult>();
        /// <summary>
        /// Length of the trimmed input that has already been checked, so each keystroke checks only
        /// the characters beyond it. Reset to 0 whenever a new line is shown.
        /// </summary>
        private int previousInputLength = 0;

        private bool txtDisplayFocusedOnce = false;
        /// <summary>
        /// Cache of the last status text, so UpdateInfo reassigns txtInfo only when something
        /// changed.
        /// </summary>
        private string lastInfoText = "";

        public TypingRForm()
        {
            InitializeComponent();

            // ------------------- Meiryo 26ptメニュー -------------------
            var continueMenu = new ToolStripMenuItem("継続(&C)");
            var continueSaveItem = new ToolStripMenuItem("継続保存(&S)", null, ContinueSave_Click);
            var continueLoadItem = new ToolStripMenuItem("継続再開(&L)", null, ContinueLoad_Click);

            continueMenu.DropDownItems.Add(continueSaveItem);
            continueMenu.DropDownItems.Add(continueLoadItem);

            // Before the dropdown shows, each item's current font is stored in its Tag and
            // replaced with a 26pt font of the same family; DropDownClosed restores the font from
            // Tag. The other menus use the same pattern, so these items' Tag must not hold
            // anything else.
            continueMenu.DropDownOpening += (s, e) =>
            {
                foreach (ToolStripItem item in continueMenu.DropDownItems)
                {
                    item.Tag = item.Font;
                    item.Font = new Font(item.Font.FontFamily, 26f);
                }
            };

            continueMenu.DropDownClosed += (s, e) =>
            {
                foreach (ToolStripItem item in continueMenu.DropDownItems)
                {
                    if (item.Tag is Font oldFont)
                        item.Font = oldFont;
                }
            };

            menuStrip.Items.Add(continueMenu);

            // The help text opens in a separate maximized, modeless window.
            var helpMenu = new ToolStripMenuItem("ヘルプ(&H)", null, (s, e) =>
            {
                string helpText = "\r\n>>Escでヘルプ終了<<\r\n\r\n入力練習（ランダムに）\r\n操作方法はメニュー5と全く同じですが、ここでは選択されたファイルの内容がランダムに表示されます。\r\n\r\n練習者に合わせて練習内容を構成できるところが、もじかなくんの一番の魅力です。\r\n選択したテキストファイルに書かれたものが順番に1行ずつ表示されるので、それと同じ文字を入力する練習ができます。\r\n「もじかなくん入力練習教材」の中に、見本のファイルが入っているので活用してください。\r\n見本を参考に練習者のタイピング力、興味などに合わせてテキストファイルを作成するとよいでしょう。私も歌詞、ニュース等を改行して作っていました。\r\n\r\n操作の流れ\r\nファイル→表示ファイルで、準備したファイルを選択してください。\r\nEnterを押すと選択したテキストファイルの練習する文字が表示されます。\r\n表示されたものと同じものを入力すると次の行が表示されます。\r\n注：表示される最初の文字からもじかくんが自動で全角／半角を判断するので、特に切り替えの操作は必要ありません。ただし、例えば、「Wordを使う」という文の場合、半角でスタートしますが、「使う」という部分から全角に設定しなければなりません。実際の文字入力では必要になってくることなので、こうしたことも練習の一つと考えられます。\r\n\r\nファイル→成績ページで、成績を見られます。\r\nファイル→成績保存で、成績を任意の場所に保存できます。ファイル名の変更も可能です。\r\n\r\nその他のキーによる操作（「操作」からも行ける）\r\nCtrl：表示されている文字をPC-Talkerで読ませる\r\nAlt+→：スキップして次の行を表示\r\nTab（入力中）：表示欄と入力欄をカーソルが移動（それぞれの欄の内容をPC-Talkerで確認しやすい）\r\nTab（最終行入力後）：表示欄、入力欄、成績欄をカーソルが移動（それぞれの欄の内容をPC-Talkerで確認しやすい）\r\n\r\n途中でやめて、次回に継続した場合\r\n継続→継続保存で、任意の場所に保存可能\u3000ファイル名も変更可能\r\n次回再開する場合\r\n継続→継続再開で、保存したファイルを選択\u3000すぐに継続が再開（テキストファイルを選ぶ必要はありません）\r\n\r\n>>Escでヘルプ終了<<\r\n                ";

                Form helpForm = new Form();
                helpForm.Text = "ヘルプ";
                helpForm.WindowState = FormWindowState.Maximized;
                helpForm.StartPosition = FormStartPosition.CenterParent;

                TextBox txt = new TextBox();
                txt.Multiline = true;
                txt.Dock = DockStyle.Fill;
                txt.ScrollBars = ScrollBars.Vertical;
                txt.ReadOnly = true;
                txt.BackColor = Color.Black;
                txt.ForeColor = Color.White;
                txt.Font = new Font("Meiryo", 26, FontStyle.Regular);
                this.KeyPreview = true;
                txt.Text = helpText;
                txt.SelectionStart = 0;
                txt.SelectionLength = 0;

                helpForm.Controls.Add(txt);

                helpForm.KeyDown += (s2, e2) =>
                {
                    if (e2.KeyCode == Keys.Escape)
                    {
                        helpForm.Close();
                    }
                };
                
                // Escape closes the help window from its text box and is marked handled so the box
                // does not process it further.
                txt.KeyDown += (s2, e2) =>
                {
                    if (e2.KeyCode == Keys.Escape)
                    {
                        helpForm.Close();
                        e2.Handled = true;
                    }
                };

                helpForm.Show();
            });
            
            menuStrip.Items.Add(helpMenu);

            // Turns on double-buffered painting so that the frequent status updates do not
            // flicker.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
            UpdateStyles();

            Shown += TypingRForm_Shown;
            this.KeyPreview = true;
            this.KeyDown += TypingRForm_KeyDown;

            // The timer ticks on the UI thread every 100 ms, matching the tenths of a second shown
            // in the status box. It runs only during a round: Enter or a session load starts it,
            // and the end of a round stops it.
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 100;
            timer.Tick += (s, e) => UpdateInfo();

            // Restores the last folder from user settings and falls back to the Documents folder
            // when the setting is empty or the folder no longer exists.
            lastFolder = Properties.Settings.Default.LastFolder;
            if (string.IsNullOrEmpty(lastFolder) || !System.IO.Directory.Exists(lastFolder))
            {
                lastFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }
        }

        /// <summary>
        /// Builds the File menu (Ctrl+O opens a practice file, Alt+F4 exits, plus the results page
        /// and report saving) and the action menu. It also builds a three-row layout: the yellow
        /// read-only display box, the input box whose KeyDown drives the drill, and the read-only
        /// status box, which starts outside the tab order.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "入力練習（ランダム）";
            this.BackColor = Color.Black;
            this.WindowState = FormWindowState.Maximized;

            menuStrip = MenuHelper.CreateMenuStrip();
            var fileMenu = new ToolStripMenuItem("ファイル(&F)");
            var openFileItem = new ToolStripMenuItem("表示ファイル(&O)", null, OpenFile_Click, Keys.Control | Keys.O);
            var exitItem = new ToolStripMenuItem("終了(&X)", null, Exit_Click, Keys.Alt | Keys.F4);
            var showResultsItem = new ToolStripMenuItem("成績ページ(&R)", null, ShowResults_Click);
            var exportResultsItem = new ToolStripMenuItem("成績保存(&D)", null, ExportResults_Click);

            fileMenu.DropDownItems.Add(openFileItem);
            fileMenu.DropDownItems.Add(showResultsItem);
            fileMenu.DropDownItems.Add(exportResultsItem);
            fileMenu.DropDownItems.Add(exitItem);
            menuStrip.Items.Add(fileMenu);

            fileMenu.DropDownOpening += (s, e) => {
                foreach (ToolStripItem item in fileMenu.DropDownItems) {
                    item.Tag = item.Font;
                    item.Font = new Font(item.Font.FontFamily, 26f);
                }
            };

            fileMenu.DropDownClosed += (s, e) => {
                foreach (ToolStripItem item in fileMenu.DropDownItems) {
                    if (item.Tag is Font oldFont) item.Font = oldFont;
                }
            };

            var actionMenu = new ToolStripMenuItem("操作(&S)");
            var speakItem = new ToolStripMenuItem("表示欄を読む Ctrl", null, ReadDisplay_Click);
            var skipItem = new ToolStripMenuItem("スキップ Alt+→", null, SkipLine_Click);
            actionMenu.DropDownItems.Add(speakItem);
            actionMenu.DropDownItems.Add(skipItem);

            var noticeItem = new ToolStripMenuItem("入力終了後は Tab キーで成績欄に移動できます");
            noticeItem.Click += (s, e) => { };
            actionMenu.DropDownItems.Add(noticeItem);

            menuStrip.Items.Add(actionMenu);

            actionMenu.DropDownOpening += (s, e) => {
                foreach (ToolStripItem item in actionMenu.DropDownItems) {
                    item.Tag = item.Font;
                    item.Font = new Font(item.Font.FontFamily, 26f);
                }
            };

            actionMenu.DropDownClosed += (s, e) => {
                foreach (ToolStripItem item in actionMenu.DropDownItems) {
                    if (item.Tag is Font oldFont) item.Font = oldFont;
                }
            };

            this.MainMenuStrip = menuStrip;
            Controls.Add(menuStrip);

            // ------------------ 通常のレイアウト ------------------
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            Controls.Add(layout);

            txtDisplay = new TextBox() { Dock = DockStyle.Fill };
            txtDisplay.Multiline = true;
            txtDisplay.ReadOnly = true;
            txtDisplay.BackColor = Color.Black;
            txtDisplay.ForeColor = Color.Yellow;
            txtDisplay.Font = new Font("Meiryo", 70);
            txtDisplay.BorderStyle = BorderStyle.None;
            txtDisplay.Margin = new Padding(0, 80, 0, 0);
            layout.Controls.Add(txtDisplay, 0, 0);

            txtInput = new TextBox() { Dock = DockStyle.Fill };
            txtInput.Multiline = true;
            txtInput.BackColor = Color.Black;
            txtInput.ForeColor = Color.White;
            txtInput.Font = new Font("Meiryo", 70);
            txtInput.BorderStyle = BorderStyle.None;
            txtInput.KeyDown += TxtInput_KeyDown;
            layout.Controls.Add(txtInput, 0, 1);

            txtInfo = new TextBox() { Dock = DockStyle.Fill };
            txtInfo.Multiline = true;
            txtInfo.ReadOnly = true;
            txtInfo.BackColor = Color.FromArgb(48, 48, 48);
            txtInfo.ForeColor = Color.White;
            txtInfo.Font = new Font("Meiryo", 46);
            txtInfo.BorderStyle = BorderStyle.None;
            txtInfo.ScrollBars = ScrollBars.None;
            txtInfo.Text = "00秒  訂正 0  データ 0  ミス 0";
            layout.Controls.Add(txtInfo, 0, 2);

            txtDisplay.KeyDown += Txt_KeyDown_Tab;
            txtInput.KeyDown += Txt_KeyDown_Tab;
            
            txtInfo.TabStop = false;
        }
        
        /// <summary>
        /// On first show, asks for a file, focuses the input box, speaks the prompt and draws the
        /// empty status line.
        /// </summary>
        private void TypingRForm_Shown(object sender, EventArgs e)
        {
            txtDisplay.Text = "ファイルを選択！";
            txtInput.Text = "";
            txtInput.Focus();
            PcTalkerHelper.Speak("ファイルを選択！");
            UpdateInfo();
        }

        /// <summary>
        /// Picks UTF-8 or Shift_JIS for a practice file. A UTF-8 byte order mark wins outright;
        /// otherwise the file must be valid UTF-8 before UTF-8 is chosen, and every failure path
        /// falls back to Shift_JIS.
        /// </summary>
        private Encoding DetectEncoding(string filePath)
        {
            // Shift_JIS is only available in .NET after the code-pages provider is registered, so
            // this must run before any GetEncoding("Shift_JIS") call below.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                // Files shorter than three bytes cannot carry the EF BB BF mark and go straight to
                // the content test.
                if (fs.Length >= 3)
                {
                    byte[] bom = new byte[3];
                    fs.Read(bom, 0, 3);
                    fs.Position = 0;
                    if (bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF)
                        return Encoding.UTF8;
                }
            }

            try
            {
                // The text is read as strict UTF-8, so bytes that are not valid UTF-8, as in a file
                // saved as Shift_JIS, throw and reach the Shift_JIS catch below. The text is then
                // pushed through Shift_JIS and back; valid UTF-8 with characters Shift_JIS cannot
                // hold fails the comparison and reaches the final UTF-8 return.
                string utf8Text = File.ReadAllText(filePath, new UTF8Encoding(false, true));
                byte[] reEncodedSjis = Encoding.GetEncoding("Shift_JIS").GetBytes(utf8Text);
                string roundTrip = Encoding.GetEncoding("Shift_JIS").GetString(reEncodedSjis);

                if (utf8Text.Equals(roundTrip))
                {
                    // When the round trip holds, the raw bytes are decoded once more, and a
                    // fallback exception sends the file to Shift_JIS. A pure ASCII file passes
                    // every check and gets UTF-8, which reads ASCII the same way Shift_JIS would.
                    byte[] originalBytes = File.ReadAllBytes(filePath);
                    Decoder decoder = Encoding.UTF8.GetDecoder();
                    char[] chars = new char[decoder.GetCharCount(originalBytes, 0, originalBytes.Length)];
                    try
                    {
                        decoder.GetChars(originalBytes, 0, originalBytes.Length, chars, 0, true);
                    }
                    catch (DecoderFallbackException)
                    {
                        return Encoding.GetEncoding("Shift_JIS");
                    }

                    return Encoding.UTF8;
                }
            }
            catch (DecoderFallbackException)
            {
                return Encoding.GetEncoding("Shift_JIS");
            }
            catch (Exception)
            {
                return Encoding.GetEncoding("Shift_JIS");
            }

            return Encoding.UTF8;
        }
        
        /// <summary>
        /// On OK, loads the lines, shuffles them and shows the start prompt. It resets the index
        /// and counters so the next Enter begins round one. A failed read shows a message and
        /// leaves the previous lines and state untouched.
        /// </summary>
        private void OpenFile_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = "テキストファイル (*.txt)|*.txt|すべてのファイル (*.*)|*.*";

                if (!string.IsNullOrEmpty(lastFolder) && System.IO.Directory.Exists(lastFolder))
                {
                    dlg.InitialDirectory = lastFolder;
                }

                dlg.RestoreDirectory = true;

                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        // Blank lines stay as entries. A blank line is completed by the next
                        // ordinary key that leaves the trimmed input empty, because both trimmed
                        // strings are then equal.
                        originalLines = new List<string>(File.ReadAllLines(dlg.FileName, DetectEncoding(dlg.FileName)));
                        ShuffleLines();
                        txtDisplay.Text = "START:Enter";
                        txtInput.Text = "";
                        txtInput.Focus();
                        PcTalkerHelper.Speak("エンターキーでスタート");
                        currentLineIndex = -1;
                        isFinished = false;
                        mistakeCount.Clear();
                        correctionCount = 0;
                        skipCount = 0;
                        previousInputLength = 0;
                        UpdateInfo();
                        
                        // The folder of the chosen file is saved to user settings at once, so the
                        // next dialog opens there even after a restart.
                        string dir = System.IO.Path.GetDirectoryName(dlg.FileName);
                        if (System.IO.Directory.Exists(dir))
                        {
                            lastFolder = dir;
                            Properties.Settings.Default.LastFolder = lastFolder;
                            Properties.Settings.Default.Save();
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("ファイルの読み込みに失敗しました。\nエラー: " + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Gives each line one random sort key and orders by it. The line count and duplicate lines
        /// are kept; only their order changes.
        /// </summary>
        private void ShuffleLines()
        {
            randomLines = originalLines.OrderBy(x => random.Next()).ToList();
        }

        /// <summary>
        /// Asks only when a round was recorded after the last report save. Yes saves and
        /// then closes once the report is written, No closes, and Cancel leaves the window open.
        /// </summary>
        private void Exit_Click(object sender, EventArgs e)
        {
            if (roundResults.Count > 0 && !isSaved)
            {
                DialogResult result = MessageBox.Show("成績を保存していません。保存しますか？", "確認", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (result == DialogResult.Yes)
                {
                    ExportResults_Click(sender, e);
                    if (isSaved) Close();
                }
                else if (result == DialogResult.No)
                {
                    Close();
                }
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// KeyDown fires before the key changes the text, so the checks that need the new text run
        /// in a delayed callback rather than here.
        /// </summary>
        private void TxtInput_KeyDown(object sender, KeyEventArgs e)
        {
            // After a round ends with an empty input box, arrow keys are swallowed.
            if (isFinished && string.IsNullOrEmpty(txtInput.Text))
            {
                if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
                {
                    e.SuppressKeyPress = true;
                    return;
                }
            }
            
            // Enter never inserts a newline into the multiline box. It starts a round only when
            // idle or after a finished round; during a round it does nothing else.
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                
                if (randomLines.Count == 0) return;
                
                // A new round reshuffles the lines, clears the per-round counters and restarts the
                // clock. Earlier entries in roundResults stay for the report.
                if (currentLineIndex == -1 || isFinished)
                {
                    ShuffleLines();
                    currentLineIndex = 0;
                    isFinished = false;
                    mistakeCount.Clear();
                    correctionCount = 0;
                    skipCount = 0;
                    typedCharCount = 0;
                    startTime = DateTime.Now;
                    timer.Start();
                    ShowLine();
                }
            }
            else if (e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete)
            {
                // Every Back or Delete press counts as a correction, even when the box is already
                // empty.
                correctionCount++;
                UpdateInfo();

                if (currentLineIndex >= 0 && currentLineIndex < randomLines.Count)
                {
                    string currentCorrectLine = randomLines[currentLineIndex].Trim();

                    // After the deletion has landed, the input is compared again, because removing
                    // surplus characters can complete the line. For example, line "abc" with input
                    // "abcd" followed by Backspace gives "abc" and moves to the next line.
                    Task.Delay(1).ContinueWith(_ =>
                    {
                        Invoke((MethodInvoker)(() =>
                        {
                            string newText = txtInput.Text.Trim();
                            if (newText == currentCorrectLine)
                            {
                                previousInputLength = 0;
                                GoToNextLine();
                            }
                        }));
                    });
                }

                // Here the text still holds the characters before deletion; the typing callback
                // clamps previousInputLength again once the shorter text is visible.
                previousInputLength = Math.Min(previousInputLength, txtInput.Text.Trim().Length);
            }
            else if (e.Alt && e.KeyCode == Keys.Right)
            {
                SkipLine();
                e.SuppressKeyPress = true;
            }
            else if (e.Control)
            {
                if (currentLineIndex >= 0 && currentLineIndex < randomLines.Count)
                {
                    PcTalkerHelper.Speak(randomLines[currentLineIndex]);
                }
                e.SuppressKeyPress = true;
            }
            else
            {
                // Task.Delay(1) lets the key reach the TextBox first. The continuation runs on a
                // pool thread, so Invoke moves the check back to the UI thread before it reads or
                // changes controls or fields.
                Task.Delay(1).ContinueWith(_ =>
                {
                    Invoke((MethodInvoker)(() =>
                    {
                        if (currentLineIndex >= 0 && currentLineIndex < randomLines.Count)
                        {
                            string expectedText = randomLines[currentLineIndex].Trim();
                            string actualText = txtInput.Text.Trim();

                            // ミスカウントここから
                            if (actualText.Length > previousInputLength)
                            {
                                for (int i = previousInputLength; i < actualText.Length; i++)
                                {
                                    if (i < expectedText.Length)
                                    {
                                        if (actualText[i] == expectedText[i])
                                        {
                                            typedCharCount++;
                                        }
                                        else
                                        {
                                            SystemSounds.Beep.Play();
                                            char expectedChar = expectedText[i];
                                            if (!mistakeCount.ContainsKey(expectedChar))
                                            {
                                                mistakeCount[expectedChar] = 0;
                                            }
                                            mistakeCount[expectedChar]++;
                                        }
                                    }
                                    else
                                    {
                                        // Characters typed past the end of the expected line are
                                        // charged to its last character, without a beep. Expected
                                        // "abc" with input "abcd" adds one to mistakeCount['c'].
                                        if (expectedText.Length > 0)
                                        {
                                            char expectedChar = expectedText[expectedText.Length - 1];
                                            if (!mistakeCount.ContainsKey(expectedChar))
                                            {
                                                mistakeCount[expectedChar] = 0;
                                            }
                                            mistakeCount[expectedChar]++;
                                        }
                                    }
                                }
                            }
                            else if (actualText.Length < previousInputLength)
                            {
                                previousInputLength = actualText.Length;
                            }

                            // Whether the text grew or shrank, the current length becomes the
                            // checked length, so removed characters that are retyped are judged
                            // again.
                            previousInputLength = actualText.Length;

                            // Both sides are trimmed, so spaces at either end of a file line or of
                            // the input never block completion.
                            if (actualText == expectedText)
                            {
                                previousInputLength = 0;
                                GoToNextLine();
                            }
                        }

                        UpdateInfo();
                    }));
                });
            }
        }
        
        /// <summary>
        /// Moves to the next line, or ends the round when the index passes the last line. Ending a
        /// round stores a RoundResult and puts the start prompt back.
        /// </summary>
        private void GoToNextLine()
        {
            currentLineIndex++;
            if (currentLineIndex >= randomLines.Count)
            {
                isFinished = true;
                timer.Stop();
                
                // Accuracy is (all characters in the round's lines − mistakes − skips, with skips
                // capped at the line count) / all characters × 100, floored at 0. For example, 20
                // characters, 2 mistakes and 1 skip give 85.0. It is 0 when every line was
                // skipped, and 100 when the lines hold no characters.
                int totalCharCount = randomLines.Sum(line => line.Length);
                int totalMistakes = mistakeCount.Values.Sum();
                int totalSkip = Math.Min(skipCount, randomLines.Count);
                
                double accuracy;
                if (skipCount >= randomLines.Count)
                {
                    accuracy = 0;
                }
                else
                {
                    accuracy = totalCharCount > 0
                        ? ((double)(totalCharCount - totalMistakes - totalSkip) / totalCharCount) * 100
                        : 100;
                    accuracy = Math.Max(0, accuracy);
                }
                
                // Speed counts only correct characters per elapsed minute: 90 correct characters
                // in 1.5 minutes gives 60.
                double elapsedMinutes = (DateTime.Now - startTime).TotalMinutes;
                int speed = elapsedMinutes > 0 ? (int)(typedCharCount / elapsedMinutes) : 0;
            
                roundResults.Add(new RoundResult
                {
                    Elapsed = DateTime.Now - startTime,
                    CorrectionCount = correctionCount,
                    Mistakes = new Dictionary<char, int>(mistakeCount),
                    SkipCount = skipCount,
                    Accuracy = accuracy,
                    Speed = speed
                });
                isSaved = false;
                
                // The mistake dictionary is copied into the result, so clearing mistakeCount in
                // the next round does not change recorded rounds.
                txtDisplay.Text = "START:Enter";
                txtInput.Text = "";
                
                PcTalkerHelper.Speak("入力完了です！エンターキーでスタート");
                
                // Appends the speed to the text currently shown; the next UpdateInfo call replaces
                // it whenever its own text differs.
                txtInfo.Text += $"  {speed}字/分";
            }
            else
            {
                ShowLine();
            }
        }

        /// <summary>
        /// Tab toggles focus between the display and input boxes and puts the caret at the start of
        /// the box that receives focus; SuppressKeyPress keeps the Tab character out of the text.
        /// </summary>
        private void Txt_KeyDown_Tab(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Tab)
            {
                e.SuppressKeyPress = true;
                if (txtInput.Focused)
                {
                    txtDisplay.Focus();
                    txtDisplay.SelectionStart = 0;
                    txtDisplay.SelectionLength = 0;
                    txtDisplay.ScrollToCaret();
                }
                else
                {
                    txtInput.Focus();
                    txtInput.SelectionStart = 0;
                    txtInput.SelectionLength = 0;
                }
            }
        }
        
        /// <summary>
        /// Shows the current line, clears the input, speaks the line and restarts the checked
        /// length at 0, since the new line starts with empty input.
        /// </summary>
        private void ShowLine()
        {
            txtDisplay.Text = randomLines[currentLineIndex];
            txtInput.Text = "";
            txtInput.Focus();
            
            if (!string.IsNullOrEmpty(randomLines[currentLineIndex]))
            {
                char firstChar = randomLines[currentLineIndex][0];
                // The IME is switched by the line's first character only: a code above 255 turns
                // it on, anything else turns it off. For example, 'W' (87) starts in direct input,
                // while 'あ' starts with the IME on.
                txtInput.ImeMode = (firstChar > 255) ? ImeMode.On : ImeMode.Off;
            }

            PcTalkerHelper.Speak(randomLines[currentLineIndex]);
            UpdateInfo();
            txtDisplay.SelectionStart = 0;
            txtDisplay.SelectionLength = 0;
            previousInputLength = 0;
        }

        /// <summary>
        /// Counts a skip and advances without needing any input while a round is in progress, and
        /// is used both by Alt+Right and by the menu item. At the end of the list it records the
        /// round only once, guarded by isFinished, and puts the start prompt back.
        /// </summary>
        private void SkipLine()
        {
            if (currentLineIndex == -1 || isFinished) return;
            skipCount++;
            currentLineIndex++;
            if (currentLineIndex >= randomLines.Count)
            {
                if (!isFinished)
                {
                    isFinished = true;
                    timer.Stop();
                    
                    int totalCharCount = randomLines.Sum(line => line.Length);
                    int totalMistakes = mistakeCount.Values.Sum();
                    double accuracy;
                    if (skipCount >= randomLines.Count)
                    {
                        accuracy = 0;
                    }
                    else
                    {
                        // Here accuracy is (all characters − mistakes − skips) / all characters ×
                        // 100, floored at 0: 20 characters, 2 mistakes and 1 skip give 85.0.
                        int deductedChars = totalMistakes + skipCount;
                        accuracy = totalCharCount > 0
                            ? ((double)(totalCharCount - deductedChars) / totalCharCount) * 100
                            : 100;
                        accuracy = Math.Max(0, accuracy);
                    }

                    // Speed is recorded as in GoToNextLine: correct characters per elapsed minute.
                    double elapsedMinutes = (DateTime.Now - startTime).TotalMinutes;
                    int speed = elapsedMinutes > 0 ? (int)(typedCharCount / elapsedMinutes) : 0;

                    roundResults.Add(new RoundResult
                    {
                        Elapsed = DateTime.Now - startTime,
                        CorrectionCount = correctionCount,
                        Mistakes = new Dictionary<char, int>(mistakeCount),
                        SkipCount = skipCount,
                        Accuracy = accuracy,
                        Speed = speed
                    });
                    isSaved = false;
                }
                
                txtDisplay.Text = "START:Enter";
                txtInput.Text = "";
                txtInput.Focus();
                PcTalkerHelper.Speak("エンターキーでスタート");
            }
            else
            {
                ShowLine();
            }
            
            // The tail runs on both branches, so the checked length is always reset and the status
            // box refreshed after a skip.
            txtDisplay.SelectionStart = 0;
            txtDisplay.SelectionLength = 0;
            previousInputLength = 0;
            UpdateInfo();
        }

        private void CountMistakes(string expected, string actual)
        {
            int len = Math.Min(expected.Length, actual.Length);
            
            for (int i = 0; i < len; i++)
            {
                if (expected[i] != actual[i])
                {
                    if (!mistakeCount.ContainsKey(expected[i])) mistakeCount[expected[i]] = 0;
                    mistakeCount[expected[i]]++;
                }
            }
            
            if (actual.Length < expected.Length)
            {
                for (int i = actual.Length; i < expected.Length; i++)
                {
                    if (!mistakeCount.ContainsKey(expected[i])) mistakeCount[expected[i]] = 0;
                    mistakeCount[expected[i]]++;
                }
            }
        }

        /// <summary>
        /// Rebuilds the status text from the shared counters on every timer tick and after each
        /// key. After a round it adds skips, speed and accuracy, computed with the same formulas
        /// used when the round was recorded.
        /// </summary>
        private void UpdateInfo()
        {
            var ts = TimeSpan.Zero;
            // Elapsed time is shown during a round and after one has finished; before any round it
            // stays zero.
            if (currentLineIndex >= 0 && !isFinished)
                ts = DateTime.Now - startTime;
            else if (isFinished && startTime != DateTime.MinValue)
                ts = DateTime.Now - startTime;

            int remainingLines;
            if (randomLines.Count == 0)
                remainingLines = 0;
            else if (currentLineIndex == -1 && !isFinished)
                remainingLines = randomLines.Count;
            else if (isFinished)
                remainingLines = 0;
            else
                remainingLines = Math.Max(randomLines.Count - currentLineIndex, 0);

            // Mistakes are listed as character followed by count, such as "a2 b1 ", or "0" when
            // there are none.
            string mistakeStr = "";
            foreach (var kv in mistakeCount)
                mistakeStr += $"{kv.Key}{kv.Value} ";
            if (string.IsNullOrWhiteSpace(mistakeStr)) mistakeStr = "0";

            int lineNumber = (currentLineIndex >= 0 && currentLineIndex < randomLines.Count)
                             ? currentLineIndex + 1
                             : 0;
            int totalLines = randomLines.Count;

            // 65.37 seconds are shown as 01分05秒3, with the last digit being tenths of a second.
            string info =
                $"{ts.Minutes:D2}分{ts.Seconds:D2}秒{(ts.Milliseconds / 100)}  " +
                $"訂正 {correctionCount}  " +
                $"行 {lineNumber}/{totalLines} 残り {remainingLines}  " +
                Environment.NewLine +
                $"ミス {mistakeStr}";

            if (isFinished)
            {
                string skipInfo = skipCount > 0 ? $"Skip{skipCount} " : "";
                
                double elapsedMinutes = (DateTime.Now - startTime).TotalMinutes;
                int speed;
                if (typedCharCount == 0)
                    speed = 0;
                else
                    speed = elapsedMinutes > 0 ? (int)(typedCharCount / elapsedMinutes) : 0;
                
                int totalCharCount = randomLines.Sum(line => line.Length);
                int totalMistakes = mistakeCount.Values.Sum();
                int totalSkip = Math.Min(skipCount, randomLines.Count);
                
                double accuracy = totalCharCount > 0
                    ? ((double)(totalCharCount - totalMistakes - totalSkip) / totalCharCount) * 100
                    : 100;
                accuracy = Math.Max(0, accuracy); 
                
                info += $" {skipInfo} 速度 {speed:D2}字/分  正確率 {accuracy:F1}%";
            }

            // The text is reassigned only when it changed, so the 100 ms ticks do not rewrite an
            // unchanged box.
            if (lastInfoText != info)
            {
                txtInfo.Text = info;
                lastInfoText = info;
            }

            // いつでも選択解除
            txtInfo.SelectionStart = 0;

            // 終了時にはメニューと同じく、Tab移動ができるように
            txtInfo.TabStop = (currentLineIndex == -1 || isFinished);
        }

        /// <summary>
        /// Speaks the current line only while a round is in progress; otherwise it does nothing.
        /// </summary>
        private void ReadDisplay_Click(object sender, EventArgs e)
        {
            if (currentLineIndex >= 0 && currentLineIndex < randomLines.Count)
                PcTalkerHelper.Speak(randomLines[currentLineIndex]);
        }

        private void SkipLine_Click(object sender, EventArgs e)
        {
            SkipLine();
        }
        
        /// <summary>
        /// With KeyPreview on, the form sees Tab before the focused control and toggles focus
        /// between the display and input boxes.
        /// </summary>
        private void TypingRForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Tab)
            {
                e.SuppressKeyPress = true;
                if (txtInput.Focused)
                    txtDisplay.Focus();
                else
                    txtInput.Focus();
            }
        }

        /// <summary>
        /// Opens a modeless results window with the report built at the moment it opens; later
        /// rounds do not update an open window.
        /// </summary>
        private void ShowResults_Click(object sender, EventArgs e)
        {
            string txt = BuildResultsText();
            
            Form resultsForm = new Form
            {
                Text = "成績ページ",
                BackColor = Color.Black,
                ForeColor = Color.White,
                WindowState = FormWindowState.Maximized
            };

            MenuStrip menu = MenuHelper.CreateMenuStrip();
            var fileMenu = new ToolStripMenuItem("ファイル(&F)");
            var closeItem = new ToolStripMenuItem("閉じる(&X)", null, (s, ev) => resultsForm.Close(), Keys.Alt | Keys.F4);
            fileMenu.DropDownItems.Add(closeItem);
            menu.Items.Add(fileMenu);

            fileMenu.DropDownOpening += (s, ev) => {
                foreach (ToolStripItem item in fileMenu.DropDownItems) {
                    item.Tag = item.Font;
                    item.Font = new Font(item.Font.FontFamily, 26f);
                }
            };

            fileMenu.DropDownClosed += (s, ev) => {
                foreach (ToolStripItem item in fileMenu.DropDownItems) {
                    if (item.Tag is Font oldFont) item.Font = oldFont;
                }
            };

            resultsForm.MainMenuStrip = menu;
            resultsForm.Controls.Add(menu);

            Panel panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 60, 0, 0) };
            var textBox = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ReadOnly = true,
                BackColor = Color.Black,
                ForeColor = Color.White,
                Font = new Font("Meiryo", 46),
                ScrollBars = ScrollBars.Vertical,
                Text = txt,
                BorderStyle = BorderStyle.None
            };
            panel.Controls.Add(textBox);
            resultsForm.Controls.Add(panel);
            
            // The caret and scroll position are set to the top so the report opens at its first
            // line.
            textBox.SelectionStart = 0;
            textBox.SelectionLength = 0;
            textBox.ScrollToCaret();

            resultsForm.Show();
        }

        /// <summary>
        /// Writes the same report shown on the results page to a UTF-8 text file the user chooses,
        /// with a default name offered.
        /// </summary>
        private void ExportResults_Click(object sender, EventArgs e)
        {
            string txt = BuildResultsText();
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Filter = "テキストファイル (*.txt)|*.txt";
                dlg.FileName = "入力練習ランダム成績.txt";
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    File.WriteAllText(dlg.FileName, txt, Encoding.UTF8);
                    isSaved = true;
                }
            }
        }

        /// <summary>
        /// Builds one block per round (time, corrections, mistakes, skips, speed, accuracy)
        /// followed by a cumulative block. With no rounds, only the date and the cumulative block
        /// with zeros are written.
        /// </summary>
        private string BuildResultsText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(DateTime.Now.ToString("yyyy年M月d日"));

            int round = 1;
            foreach (var r in roundResults)
            {
                sb.AppendLine($"{round}回目");
                // The minutes use TotalMinutes cast to int, so a 75-minute round prints 75分
                // instead of wrapping at the hour.
                sb.AppendLine($"{(int)r.Elapsed.TotalMinutes:D2}分{r.Elapsed.Seconds:D2}秒{(r.Elapsed.Milliseconds / 100)}");
                sb.AppendLine($"訂正 {r.CorrectionCount}");
                string mistakeStr = GetMistakeString(r, false);
                if (string.IsNullOrWhiteSpace(mistakeStr)) mistakeStr = "0";
                sb.AppendLine($"ミス {mistakeStr}");
                sb.AppendLine($"スキップ {r.SkipCount}");
                sb.AppendLine($"入力速度 {r.Speed}字/分");
                sb.AppendLine($"正確率 {r.Accuracy:F1}%");
                
                round++;
                // A blank line separates rounds but does not follow the last one.
                if (round <= roundResults.Count)
                    sb.AppendLine();
            }

            sb.AppendLine();
            int totalCorrection = 0;
            int totalSkip = 0;
            double totalSpeed = 0;
            double totalAccuracy = 0;
            long totalElapsedTicks = 0;
            int elapsedCount = 0; 
            foreach (var r in roundResults)
            {
                totalCorrection += r.CorrectionCount;
                totalSkip += r.SkipCount;
                totalSpeed += r.Speed;
                totalAccuracy += r.Accuracy;
                // The average time counts only rounds with a positive elapsed time under 365 days,
                // while speed and accuracy are averaged over all rounds. For example, rounds of 60
                // s and 90 s give 01分15秒0.
                if (r.Elapsed > TimeSpan.Zero && r.Elapsed.TotalDays < 365)
                {
                    totalElapsedTicks += r.Elapsed.Ticks;
                    elapsedCount++;
                }
            }
            int count = roundResults.Count;
            int avgSpeed = count > 0 ? (int)(totalSpeed / count) : 0;
            double avgAccuracy = count > 0 ? (totalAccuracy / count) : 0.0;
            
            string avgTime = "00分00秒0";
            if (elapsedCount > 0)
            {
                long avgTicks = totalElapsedTicks / elapsedCount;
                TimeSpan avgTs = TimeSpan.FromTicks(avgTicks);
                int avgMin = (int)avgTs.TotalMinutes;
                int avgSec = avgTs.Seconds;
                int avgDec = avgTs.Milliseconds / 100;
                avgTime = $"{avgMin:D2}分{avgSec:D2}秒{avgDec}";
            }
            
            sb.AppendLine("【累計】");
            sb.AppendLine($"平均時間 {avgTime}");
            sb.AppendLine($"訂正 {totalCorrection}");
            sb.AppendLine($"ミス {GetMistakeStringAll(roundResults)}");
            sb.AppendLine($"スキップ {totalSkip}");
            sb.AppendLine($"入力速度 {avgSpeed}字/分");
            sb.AppendLine($"正確率 {avgAccuracy:F1}%");
            
            return sb.ToString();
        }

        /// <summary>
        /// With skipIncluded false, as the report calls it, skips are left out here because the
        /// report prints them on their own line.
        /// </summary>
        private string GetMistakeString(RoundResult r, bool skipIncluded)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var kv in r.Mistakes)
            {
                sb.Append($"{kv.Key}{kv.Value} ");
            }
            if (skipIncluded && r.SkipCount > 0)
                sb.Append($"Skip{r.SkipCount}");
            return sb.ToString();
        }

        /// <summary>
        /// Sums each character's count across rounds: {a:1} and {a:2, b:1} give "a3 b1 ". With no
        /// mistakes it returns an empty string.
        /// </summary>
        private string GetMistakeStringAll(List<RoundResult> rounds)
        {
            Dictionary<char, int> all = new Dictionary<char, int>();
            foreach (var r in rounds)
            {
                foreach (var kv in r.Mistakes)
                {
                    if (!all.ContainsKey(kv.Key)) all[kv.Key] = 0;
                    all[kv.Key] += kv.Value;
                }
            }
            StringBuilder sb = new StringBuilder();
            foreach (var kv in all)
                sb.Append($"{kv.Key}{kv.Value} ");
            return sb.ToString();
        }

        private string GetMistakeString(RoundResult r)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var kv in r.Mistakes)
            {
                sb.Append($"{kv.Key}{kv.Value} ");
            }
            if (r.SkipCount > 0)
                sb.Append($"Skip{r.SkipCount}");
            return sb.ToString();
        }

        /// <summary>
        /// Serializes the lines, the position, the counters, the mistakes, the recorded rounds and
        /// the elapsed time of the current round to JSON in a text file; failures are shown in a
        /// message box.
        /// </summary>
        private void ContinueSave_Click(object sender, EventArgs e)
        {
            try
            {
                using (SaveFileDialog dlg = new SaveFileDialog())
                {
                    dlg.Filter = "テキストファイル (*.txt)|*.txt";
                    dlg.FileName = "継続アシスト.txt";
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        // Elapsed time is taken from startTime only once a round has begun; before
                        // that it is saved as zero.
                        var data = new ContinueData
                        {
                            OriginalLines = originalLines,
                            RandomLines = randomLines,
                            CurrentLineIndex = currentLineIndex,
                            CorrectionCount = correctionCount,
                            SkipCount = skipCount,
                            TypedCharCount = typedCharCount,
                            MistakeCount = mistakeCount,
                            RoundResults = roundResults,
                            ElapsedTime = (currentLineIndex >= 0 ? (DateTime.Now - startTime) : TimeSpan.Zero)
                        };
                        string json = JsonSerializer.Serialize(data);
                        File.WriteAllText(dlg.FileName, json, Encoding.UTF8);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存に失敗しました: " + ex.Message);
            }
        }

        /// <summary>
        /// Restores a saved session from JSON and resumes without opening the practice file again.
        /// Null collections in the file become empty ones, and any failure is shown in a message
        /// box.
        /// </summary>
        private void ContinueLoad_Click(object sender, EventArgs e)
        {
            try
            {
                using (OpenFileDialog dlg = new OpenFileDialog())
                {
                    dlg.Filter = "テキストファイル (*.txt)|*.txt";
                    dlg.FileName = "継続アシスト.txt";
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        string json = File.ReadAllText(dlg.FileName, Encoding.UTF8);
                        ContinueData data = JsonSerializer.Deserialize<ContinueData>(json);
                        if (data != null)
                        {
                            originalLines = data.OriginalLines ?? new List<string>();
                            randomLines = data.RandomLines ?? new List<string>();
                            currentLineIndex = data.CurrentLineIndex;
                            correctionCount = data.CorrectionCount;
                            skipCount = data.SkipCount;
                            typedCharCount = data.TypedCharCount;
                            mistakeCount = data.MistakeCount ?? new Dictionary<char, int>();
                            roundResults = data.RoundResults ?? new List<RoundResult>();
                            previousInputLength = 0;

                            // The start time is moved back by the saved elapsed time so the clock
                            // continues from where it stopped: a session saved at 2 minutes
                            // resumes showing 2 minutes.
                            startTime = DateTime.Now - (data.ElapsedTime > TimeSpan.Zero ? data.ElapsedTime : TimeSpan.Zero);

                            // A saved index past the last line means that round had ended, so the
                            // session returns to the not-started state and waits for Enter.
                            if (currentLineIndex >= randomLines.Count)
                            {
                                currentLineIndex = -1;
                                isFinished = false;
                                txtDisplay.Text = "START:Enter";
                                txtInput.Text = "";
                                txtInput.Focus();
                                UpdateInfo();
                            }
                            else
                            {
                                isFinished = false;

                                // A valid index resumes on that line with the timer running; an
                                // index of -1 waits for Enter.
                                if (currentLineIndex >= 0 && currentLineIndex < randomLines.Count)
                                {
                                    ShowLine();
                                    timer.Start();
                                }
                                else
                                {
                                    txtDisplay.Text = "START:Enter";
                                    txtInput.Text = "";
                                    txtInput.Focus();
                                    UpdateInfo();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("読み込みに失敗しました: " + ex.Message);
            }
        }

        /// <summary>
        /// One finished round as stored for the report and in session files.
        /// </summary>
        private class RoundResult
        {
            public TimeSpan Elapsed { get; set; }
            public int CorrectionCount { get; set; }
            public Dictionary<char, int> Mistakes { get; set; } = new Dictionary<char, int>();
            public int SkipCount { get; set; } = 0;
            public double Accuracy { get; set; } = 100.0;
            public int Speed { get; set; } = 0;
        }

        /// <summary>
        /// Snapshot written by ContinueSave_Click and read back by ContinueLoad_Click. Properties
        /// missing from the JSON keep these defaults, and an index of -1 means no round had
        /// started.
        /// </summary>
        private class ContinueData
        {
            public List<string> OriginalLines { get; set; } = new List<string>();
            public List<string> RandomLines { get; set; } = new List<string>();
            public int CurrentLineIndex { get; set; } = -1;
            public int CorrectionCount { get; set; } = 0;
            public int SkipCount { get; set; } = 0;
            public int TypedCharCount { get; set; } = 0;
            public Dictionary<char, int> MistakeCount { get; set; } = new Dictionary<char, int>();
            public TimeSpan ElapsedTime { get; set; } = TimeSpan.Zero;
            public List<RoundResult> RoundResults { get; set; } = new List<RoundResult>();
        }

        public static class PcTalkerHelper
        {
            /// <summary>
            /// Puts non-empty text on the clipboard, replacing its contents, and returns only after
            /// that has been attempted. Null or empty text returns at once.
            /// </summary>
            public static void Speak(string text)
            {
                if (string.IsNullOrEmpty(text)) return;
                try
                {
                    // Clipboard calls need a single-threaded apartment, so the work runs on a new
                    // STA thread. Join blocks the caller until it finishes, and clipboard errors
                    // inside the thread are ignored.
                    Thread t = new Thread(() =>
                    {
                        try
                        {
                            System.Windows.Forms.Clipboard.Clear();
                            System.Windows.Forms.Clipboard.SetText(text);
                        }
                        catch { }
                    });
                    t.SetApartmentState(ApartmentState.STA);
                    t.Start();
                    t.Join();
                }
                catch (Exception ex)
                {
                    // Only failures to create or run the thread reach this message box.
                    MessageBox.Show("PcTalkerHelper エラー: " + ex.Message);
                }
            }
        }
    }
}
