/*
 * Runs a typing drill: lines from a chosen text file are shown one at a time in file order, and
 * each keystroke in the input box is checked against the shown line. Mistakes are tallied per
 * expected character, along with Backspace/Delete presses and skipped lines. Shared fields track
 * progress, chiefly currentLineIndex and isFinished, and the key handler, the line-advance
 * methods, the 100 ms timer and the info panel all read them. The expected order is: open a file,
 * press Enter to start, then type until GoToNextLine or SkipLine moves past the last line, which
 * records a RoundResult. Rounds can be shown, exported as text, or saved and restored with the
 * whole session as JSON.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace mojikanakun
{
    /// <summary>
    /// Form that holds the display, input and info boxes, plus every counter for the current round
    /// and the list of finished rounds.
    /// </summary>
    public class TypingForm : Form
    {
        private TextBox txtDisplay;
        private TextBox txtInput;
        private TextBox txtInfo;
        private MenuStrip menuStrip;

        private DateTime startTime;
        private System.Windows.Forms.Timer timer;
        private string lastFolder;

        /// <summary>
        /// Lines as read from the chosen file; they are replaced on each successful open or session
        /// load.
        /// </summary>
        private List<string> originalLines = new List<string>();
        /// <summary>
        /// Lines actually used for the drill; ShuffleLines fills it from originalLines, and every
        /// index and total in the form refers to this list.
        /// </summary>
        private List<string> randomLines = new List<string>();
        /// <summary>
        /// -1 means no round has started. During a round it is the index of the shown line, and
        /// after the last line it equals randomLines.Count until a new round starts.
        /// </summary>
        private int currentLineIndex = -1;
        /// <summary>
        /// True between finishing a round and pressing Enter again; it blocks skipping and changes
        /// what UpdateInfo shows.
        /// </summary>
        private bool isFinished = false;
        /// <summary>
        /// Cleared whenever a round is added and set only by a successful export, so Exit_Click can
        /// ask before discarding results.
        /// </summary>
        private bool isSaved = false;
        /// <summary>
        /// Counts only characters that matched their expected position; it is the numerator of the
        /// characters-per-minute speed.
        /// </summary>
        private int typedCharCount = 0;

        /// <summary>
        /// Mistake tally keyed by the character that was expected, not the one that was typed.
        /// </summary>
        private Dictionary<char, int> mistakeCount = new Dictionary<char, int>();
        /// <summary>
        /// Incremented on every Backspace or Delete press, whether or not anything was removed.
        /// </summary>
        private int correctionCount = 0;
        private int skipCount = 0;
        private Random random = new Random();
        
        /// <summary>
        /// One entry per completed round; it is kept across file opens and is only replaced by a
        /// session load.
        /// </summary>
        private List<RoundResult> roundResults = new List<RoundResult>();
        // 直前の入力テキスト長さ（ミス連打防止用）
        private int previousInputLength = 0;
        private bool txtDisplayFocusedOnce = false;

        public TypingForm()
        {
            InitializeComponent();

            // Double buffering with user painting cuts flicker when the large text boxes repaint
            // often.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
            UpdateStyles();
            this.Shown += TypingForm_Shown;
            this.KeyPreview = true;
            this.KeyDown += TypingForm_KeyDown;

            // The 100 ms tick keeps the elapsed time in the info box live to a tenth of a second;
            // it runs only while a round is in progress.
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 100;
            timer.Tick += (s, e) => UpdateInfo();

            // Restores the last folder used to open a file and falls back to Documents when the
            // saved path is empty or no longer exists.
            lastFolder = Properties.Settings.Default.LastFolder;
            if (string.IsNullOrEmpty(lastFolder) || !Directory.Exists(lastFolder))
            {
                lastFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }
        }

        /// <summary>
        /// Builds the menus, the maximized help window and a three-row layout of display, input and
        /// info boxes. Each drop-down stores every item's font in its Tag and enlarges it to 26 pt
        /// while open, then restores the stored font on close.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "入力練習（順番に）"; 
            this.BackColor = Color.Black;
            this.WindowState = FormWindowState.Maximized;

            menuStrip = MenuHelper.CreateMenuStrip();

            var fileMenu = new ToolStripMenuItem("ファイル(&F)");
            var openFileItem = new ToolStripMenuItem("表示ファイル(&O)", null, OpenFile_Click, Keys.Control | Keys.O);
            var exitItem = new ToolStripMenuItem("終了(&X)", null, Exit_Click, Keys.Alt | Keys.F4);
            var resultsItem = new ToolStripMenuItem("成績ページ(&R)", null, ShowResults_Click);
            var exportItem = new ToolStripMenuItem("成績保存(&D)", null, ExportResults_Click);
            
            fileMenu.DropDownItems.Add(openFileItem);
            fileMenu.DropDownItems.Add(resultsItem);
            fileMenu.DropDownItems.Add(exportItem);
            fileMenu.DropDownItems.Add(exitItem);
            menuStrip.Items.Add(fileMenu);

      
            fileMenu.DropDownOpening += (s, e) => {
                foreach (ToolStripItem item in fileMenu.DropDownItems)
                {
                    item.Tag = item.Font;
                    item.Font = new Font(item.Font.FontFamily, 26);
                }
            };
            fileMenu.DropDownClosed += (s, e) => {
                foreach (ToolStripItem item in fileMenu.DropDownItems)
                {
                    if (item.Tag is Font f)
                        item.Font = f;
                }
            };

            var actionMenu = new ToolStripMenuItem("操作(&S)");
            var readDisplayItem = new ToolStripMenuItem("表示欄を読む Ctrl", null, ReadDisplay_Click);
            var skipLineItem = new ToolStripMenuItem("スキップ Alt+→", null, SkipLine_Click);
            actionMenu.DropDownItems.Add(readDisplayItem);
            actionMenu.DropDownItems.Add(skipLineItem);

            var movedToResultsItem = new ToolStripMenuItem("入力終了後は Tab キーで成績欄に移動できます");
			movedToResultsItem.Click += (s, e) => {}; 
            actionMenu.DropDownItems.Add(movedToResultsItem);

            menuStrip.Items.Add(actionMenu);
            

            actionMenu.DropDownOpening  += (s, e) => {
                foreach (ToolStripItem item in actionMenu.DropDownItems)
                {
                    item.Tag = item.Font;
                    item.Font = new Font(item.Font.FontFamily, 26);
                }
            };
            actionMenu.DropDownClosed += (s, e) => {
                foreach (ToolStripItem item in actionMenu.DropDownItems)
                {
                    if (item.Tag is Font f)
                        item.Font = f;
                }
            };

            var continueMenu = new ToolStripMenuItem("継続(&C)");
            var continueSaveItem = new ToolStripMenuItem("継続保存(&S)", null, ContinueSave_Click);
            var continueLoadItem = new ToolStripMenuItem("継続再開(&L)", null, ContinueLoad_Click);
            continueMenu.DropDownItems.Add(continueSaveItem);
            continueMenu.DropDownItems.Add(continueLoadItem);

      
            continueMenu.DropDownOpening += (s, e) => {
                foreach (ToolStripItem item in continueMenu.DropDownItems)
                {
                    item.Tag = item.Font;
                    item.Font = new Font(item.Font.FontFamily, 26);
                }
            };
            continueMenu.DropDownClosed += (s, e) => {
                foreach (ToolStripItem item in continueMenu.DropDownItems)
                {
                    if (item.Tag is Font f)
                        item.Font = f;
                }
            };

            menuStrip.Items.Add(continueMenu);

            var helpMenu = new ToolStripMenuItem("ヘルプ(&H)", null, (s, e) =>
            {
                Form helpForm = new Form();
                helpForm.Text = "ヘルプ";
                helpForm.WindowState = FormWindowState.Maximized;
                helpForm.StartPosition = FormStartPosition.CenterParent;

                TextBox txtHelp = new TextBox();
                txtHelp.Multiline = true;
                txtHelp.Dock = DockStyle.Fill;
                txtHelp.ScrollBars = ScrollBars.Vertical;
                txtHelp.ReadOnly = true;
                txtHelp.BackColor = Color.Black;
                txtHelp.ForeColor = Color.White;
                txtHelp.Font = new Font("Meiryo", 26, FontStyle.Regular);
                this.KeyPreview = true;
                string helpText = @"
>>Escでヘルプ終了<<

入力練習（順番に）
操作方法はメニュー6と全く同じですが、ここでは選択されたファイルの内容が順番に表示されます。

練習者に合わせて練習内容を構成できるところが、もじかなくんの一番の魅力です。
選択したテキストファイルに書かれたものが順番に1行ずつ表示されるので、それと同じ文字を入力する練習ができます。
「もじかなくん入力練習教材」の中に、見本のファイルが入っているので活用してください。
見本を参考に練習者のタイピング力、興味などに合わせてテキストファイルを作成するとよいでしょう。私も歌詞、ニュース等を改行して作っていました。

操作の流れ
ファイル→表示ファイルで、準備したファイルを選択してください。
Enterを押すと選択したテキストファイルの練習する文字が表示されます。
表示されたものと同じものを入力すると次の行が表示されます。
注：表示される最初の文字からもじかくんが自動で全角／半角を判断するので、特に切り替えの操作は必要ありません。ただし、例えば、「Wordを使う」という文の場合、半角でスタートしますが、「使う」という部分から全角に設定しなければなりません。実際の文字入力では必要になってくることなので、こうしたことも練習の一つと考えられます。

ファイル→成績ページで、成績を見られます。
ファイル→成績保存で、成績を任意の場所に保存できます。ファイル名の変更も可能です。

その他のキーによる操作（「操作」からも行ける）
Ctrl：表示されている文字をPC-Talkerで読ませる
Alt+→：スキップして次の行を表示
Tab（入力中）：表示欄と入力欄をカーソルが移動（それぞれの欄の内容をPC-Talkerで確認しやすい）
Tab（最終行入力後）：表示欄、入力欄、成績欄をカーソルが移動（それぞれの欄の内容をPC-Talkerで確認しやすい）

途中でやめて、次回に継続した場合
継続→継続保存で、任意の場所に保存可能　ファイル名も変更可能
次回再開する場合
継続→継続再開で、保存したファイルを選択　すぐに継続が再開（テキストファイルを選ぶ必要はありません）

>>Escでヘルプ終了<<
                ";

                txtHelp.Text = helpText;
                txtHelp.SelectionStart = 0;
                txtHelp.SelectionLength = 0;
                helpForm.Controls.Add(txtHelp);

                // フォーム側でEscをキャッチ
                helpForm.KeyDown += (sender2, e2) =>
                {
                    if (e2.KeyCode == Keys.Escape)
                    {
                        helpForm.Close();
                    }
                };

                // テキストボックス側でもEscをキャッチ
                txtHelp.KeyDown += (sender2, e2) =>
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



            this.MainMenuStrip = menuStrip;
            this.Controls.Add(menuStrip);

            TableLayoutPanel layout = new TableLayoutPanel() { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            this.Controls.Add(layout);

            txtDisplay = new TextBox()
            {
				 Dock = DockStyle.Fill, 
				 Multiline = true, 
				 ReadOnly = true, 
				 BackColor = Color.Black, 
				 ForeColor = Color.Yellow,
                 Font = new Font("Meiryo", 70), 
                 BorderStyle = BorderStyle.None,
			     Margin = new Padding(0, 80, 0, 0)
			};
            layout.Controls.Add(txtDisplay, 0, 0);

            txtInput = new TextBox()
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                BackColor = Color.Black, 
                ForeColor = Color.White,
                Font = new Font("Meiryo", 70),
                BorderStyle = BorderStyle.None,
            };
            txtInput.KeyDown += TxtInput_KeyDown;
            layout.Controls.Add(txtInput, 0, 1);

            txtInfo = new TextBox()
            {
                Dock = DockStyle.Fill, 
				Multiline = true, 
				ReadOnly = true, 
				BackColor = Color.MidnightBlue, 
				ForeColor = Color.White,
                Font = new Font("Meiryo", 46), 
                BorderStyle = BorderStyle.None,
                ScrollBars = ScrollBars.None,
                Text = "00秒  訂正 0  データ 0  ミス 0"
            };
            layout.Controls.Add(txtInfo, 0, 2);

            // TabキーでtxtDisplay→txtInput→txtInfo
            txtDisplay.KeyDown += Txt_KeyDown_Tab;
            txtInput.KeyDown += Txt_KeyDown_Tab;
            // 成績欄はTabで入らない
            txtInfo.TabStop = false;

        }
        /// <summary>
        /// Hands text to be spoken by placing it on the clipboard; empty or null text is ignored.
        /// </summary>
        public static class PcTalkerHelper
        {
            public static void Speak(string text)
            {
                if (string.IsNullOrEmpty(text)) return;
                try
                {
                    // Clipboard calls need a single-threaded apartment thread, so the work runs on
                    // a separate STA thread and clipboard errors are swallowed.
                    Thread t = new Thread(() =>
                    {
                        try 
                        {
                            Clipboard.Clear();
                            Clipboard.SetText(text);
                        }
                       catch { }
                    });
                    t.SetApartmentState(ApartmentState.STA);
                    t.Start();
                    // Join blocks the calling UI thread until the clipboard has been set, so a
                    // Speak that follows reads after this one has finished.
                    t.Join();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("PcTalkerHelper エラー: " + ex.Message);
                }
            }



        }

        /// <summary>
        /// Sets the waiting prompt once the form is visible, so focus lands on the input box and
        /// the prompt is announced.
        /// </summary>
        private void TypingForm_Shown(object sender, EventArgs e)
        {
            txtDisplay.Text = "ファイルを選択！";
            txtInput.Text = "";
            txtInput.Focus();
            PcTalkerHelper.Speak("ファイルを選択！");
            UpdateInfo();
        }

        /// <summary>
        /// Picks the encoding for a drill file. A UTF-8 byte order mark returns UTF-8 at once.
        /// Otherwise the file is decoded as strict UTF-8, and invalid bytes, or any read error,
        /// return Shift_JIS. Text that decodes cleanly ends as UTF-8 on every path below.
        /// </summary>
        private Encoding DetectEncoding(string filePath)
        {
            // Shift_JIS is not available in .NET Core and later until the code-pages provider is
            // registered; registering again on later calls is harmless.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                // Files shorter than three bytes cannot carry a BOM and go straight to the
                // decoding test.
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
                // The UTF8Encoding with throwOnInvalidBytes set to true throws
                // DecoderFallbackException on the first invalid sequence, which the catch below
                // turns into Shift_JIS.
                string text = File.ReadAllText(filePath, new UTF8Encoding(false, true));
                byte[] sjisBytes = Encoding.GetEncoding("Shift_JIS").GetBytes(text);
                string sjisText = Encoding.GetEncoding("Shift_JIS").GetString(sjisBytes);
                // This is true when the text survives a round trip through Shift_JIS, meaning
                // every character is representable there. The bytes are then decoded again as
                // UTF-8 before UTF-8 is returned.
                if (text.Equals(sjisText))
                {
                    byte[] bytes = File.ReadAllBytes(filePath);
                    var decoder = Encoding.UTF8.GetDecoder();
                    char[] chars = new char[decoder.GetCharCount(bytes, 0, bytes.Length)];
                    try { decoder.GetChars(bytes, 0, bytes.Length, chars, 0, true); }
                    catch (DecoderFallbackException) { return Encoding.GetEncoding("Shift_JIS"); }
                    return Encoding.UTF8;
                }
            }
            catch (DecoderFallbackException) { return Encoding.GetEncoding("Shift_JIS"); }
            catch (Exception) { return Encoding.GetEncoding("Shift_JIS"); }
            // Valid UTF-8 holding characters that Shift_JIS cannot represent also ends here as
            // UTF-8.
            return Encoding.UTF8;
        }

        /// <summary>
        /// Loads a drill file and resets the round counters, so the next Enter starts from the
        /// first line. roundResults and typedCharCount are left as they are; typedCharCount is
        /// reset when Enter starts the round.
        /// </summary>
        private void OpenFile_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "テキストファイル (*.txt)|*.txt|すべてのファイル (*.*)|*.*";
                if (!string.IsNullOrEmpty(lastFolder) && Directory.Exists(lastFolder))
                {
                    ofd.InitialDirectory = lastFolder;
                }
                ofd.RestoreDirectory = true;
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        // A read or decode failure jumps to the catch and leaves the previously
                        // loaded lines and counters untouched.
                        originalLines = new List<string>(File.ReadAllLines(ofd.FileName, DetectEncoding(ofd.FileName)));
                        ShuffleLines();
                        txtDisplay.Text = "START:Enter";
                        txtInput.Text = "";
                        txtInput.Focus();
                        PcTalkerHelper.Speak("エンターキーでスタート");
                        // The index is set to -1 after ShuffleLines, so the Enter branch of
                        // TxtInput_KeyDown treats the next Enter as a fresh start.
                        currentLineIndex = -1;
                        isFinished = false;
                        mistakeCount.Clear();
                        correctionCount = 0;
                        skipCount = 0;
                        previousInputLength = 0;
                        UpdateInfo();
                        // The folder is remembered and persisted only after a successful read, so
                        // a failed open does not change the start folder of the next dialog.
                        string folder = Path.GetDirectoryName(ofd.FileName);
                        if (Directory.Exists(folder))
                        {
                            lastFolder = folder;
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
        /// Copies originalLines into randomLines in their file order. The copy means later changes
        /// to randomLines do not touch originalLines.
        /// </summary>
        private void ShuffleLines() 
        {
            randomLines = new List<string>(originalLines);
        }

        /// <summary>
        /// Closes the form, but first asks about unsaved rounds. Yes exports and then closes only
        /// if the save went through, No closes without saving, and Cancel keeps the form open.
        /// </summary>
        private void Exit_Click(object sender, EventArgs e)
        {
            if (roundResults.Count > 0 && !isSaved)
            {
                DialogResult result = MessageBox.Show(
                    "成績を保存していません。保存しますか？",
                    "確認", 
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Warning);

                if (result == DialogResult.Yes)
                {
                    ExportResults_Click(sender, e);
                    // If the save dialog was cancelled, isSaved stays false and the form stays
                    // open.
                    if (isSaved) this.Close();
                }
                else if (result == DialogResult.No)
                {
                    this.Close();
                }
            }
            else
            {
                this.Close();
            }
        }

        /// <summary>
        /// Central key handler for the input box. Enter starts a round, Backspace/Delete counts a
        /// correction, Alt+Right skips a line, any Ctrl combination reads the current line aloud,
        /// and every other key triggers a deferred check of the typed text.
        /// </summary>
        private void TxtInput_KeyDown(object sender, KeyEventArgs e)
        {
            // After a round ends and the input is empty, arrow keys are swallowed so they do
            // nothing in the box.
            if (isFinished && string.IsNullOrEmpty(txtInput.Text))
            {
                if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
                {
                    e.SuppressKeyPress = true;
                    return;
                }
            }

            // Enter is always suppressed, so the multiline input never receives a newline.
            // Mid-round, Enter does nothing else.
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;

                if (randomLines.Count == 0) return;

                // Only a fresh start (index -1) or a finished round begins a new round. Every
                // per-round counter is reset and the clock starts here.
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
                // Counts the press before the box applies it, so pressing Backspace in an empty
                // box still adds a correction.
                correctionCount++;
                UpdateInfo();

                if (currentLineIndex >= 0 && currentLineIndex < randomLines.Count)
                {
                    string currentCorrectLine = randomLines[currentLineIndex].Trim();

                    // KeyDown fires before the TextBox applies the key. The 1 ms delay lets the
                    // deletion land, and Invoke returns to the UI thread to read the updated text.
                    // This lets deleting surplus characters complete a line.
                    Task.Delay(1).ContinueWith(_ => 
                    {
                        this.Invoke(new MethodInvoker(() =>
                        {
                            string updatedInput = txtInput.Text.Trim();
                            if (updatedInput == currentCorrectLine)
                            {
                                previousInputLength = 0;
                                GoToNextLine();
                            }
                        }));
                    });
                }
                // Keeps the high-water mark no larger than the trimmed input length, so the next
                // keystroke re-checks from the shortened position.
                previousInputLength = Math.Min(previousInputLength, txtInput.Text.Trim().Length);
            }
            else if (e.Alt && e.KeyCode == Keys.Right)
            {
                // Suppressing the key stops the Right arrow from also moving the caret after the
                // skip.
                SkipLine();
                e.SuppressKeyPress = true;
            }
            else if (e.Control)
            {
                // Any key pressed with Ctrl held, including Ctrl alone, re-announces the current
                // line and never reaches the text box.
                if (currentLineIndex >= 0 && currentLineIndex < randomLines.Count)
                {
                    PcTalkerHelper.Speak(randomLines[currentLineIndex]);
                }
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;

                if (randomLines.Count == 0) return;

                if (currentLineIndex == -1 || isFinished)
                {
                    ShuffleLines();
                    currentLineIndex = 0;
                    isFinished = false;
                    mistakeCount.Clear();
                    correctionCount = 0;
                    skipCount = 0;
                    startTime = DateTime.Now;
                    timer.Start();
                    ShowLine();
                }
            }
            else
            {
                // Same deferral as for deletions: after 1 ms the handler reads the box once the
                // typed character or committed IME text is in place.
                Task.Delay(1).ContinueWith(_ =>
                {
                    this.Invoke(new MethodInvoker(() =>
                    {
                        if (currentLineIndex >= 0 && currentLineIndex < randomLines.Count)
                        {
                            string correctLine = randomLines[currentLineIndex].Trim();
                            string inputLine = txtInput.Text.Trim();

                            // ミス判定のロジック
                            if (inputLine.Length > previousInputLength)
                            {
                                // Only characters beyond previousInputLength are judged, so each
                                // position is scored once. For example, with expected "abc",
                                // previous length 1 and input "axc", position 1 ('x' vs 'b') beeps
                                // and adds a mistake under 'b', and position 2 matches and adds to
                                // typedCharCount.
                                for (int i = previousInputLength; i < inputLine.Length; i++)
                                {
                                    // Both strings are trimmed, so leading and trailing spaces in
                                    // the file line or the input never count.
                                    if (i < correctLine.Length)
                                    {
                                        if (inputLine[i] == correctLine[i])
                                        {
                                            typedCharCount++;
                                        }
                                        else
                                        {
                                            // The beep gives instant feedback. The mistake is
                                            // filed under the expected character, so the tally
                                            // shows which target characters cause trouble.
                                            SystemSounds.Beep.Play();
                                            char key = correctLine[i];
                                            if (!mistakeCount.ContainsKey(key))
                                            {
                                                mistakeCount[key] = 0;
                                            }
                                            mistakeCount[key]++;
                                        }
                                    }
                                    else
                                    {
                                        // Characters typed past the end of the line are charged to
                                        // the line's last character. With an empty expected line
                                        // they are not counted at all.
                                        if (correctLine.Length > 0)
                                        {
                                            char key = correctLine[correctLine.Length - 1];
                                            if (!mistakeCount.ContainsKey(key))
                                            {
                                                mistakeCount[key] = 0;
                                            }
                                            mistakeCount[key]++;
                                        }
                                    }
                                }
                            }
                            else if (inputLine.Length < previousInputLength)
                            {
                                previousInputLength = inputLine.Length;
                            }
                      
                            // Records the new high-water mark so the next keystroke only examines
                            // what it added.
                            previousInputLength = inputLine.Length;

                            // An exact match after trimming advances at once; no Enter is needed
                            // to submit a line.
                            if (inputLine == correctLine)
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
        /// Advances to the next line, or finishes the round when the index passes the end: it stops
        /// the timer, computes accuracy and speed, records a RoundResult and returns to the START
        /// prompt.
        /// </summary>
        private void GoToNextLine()
        {
            currentLineIndex++;
            if (currentLineIndex >= randomLines.Count)
            {
                isFinished = true;
                timer.Stop();

                // The total counts the untrimmed lines from the file, so surrounding spaces in the
                // file add to the denominator.
                int totalChars = randomLines.Sum(line => line.Length);
                int totalMistakes = mistakeCount.Values.Sum();
                // Each skip deducts one character, not the skipped line's length. The clamp keeps
                // the deduction no larger than the line count.
                int skippedChars = Math.Min(skipCount, randomLines.Count);

                double accuracy;
                if (skipCount >= randomLines.Count)
                {
                    accuracy = 0;
                }
                else
                {
                    // Example: 100 total characters, 5 mistakes and 2 skips give (100 − 5 − 2) /
                    // 100 × 100 = 93.0%. An empty file counts as 100%, and the floor at 0 stops
                    // heavy mistakes from going negative.
                    accuracy = totalChars > 0 ? (double)(totalChars - totalMistakes - skippedChars) / totalChars * 100 : 100;
                    accuracy = Math.Max(0, accuracy);
                }

                // Wall-clock minutes since Enter. For a resumed session startTime was shifted
                // back, so the saved time is included.
                double minutes = (DateTime.Now - startTime).TotalMinutes;
                // Characters per minute, truncated: 150 matched characters in 2.5 minutes gives
                // 60.
                int speed = minutes > 0 ? (int)(typedCharCount / minutes) : 0;

                roundResults.Add(new RoundResult
                {
                    Elapsed = DateTime.Now - startTime,
                    CorrectionCount = correctionCount,
                    Mistakes = new Dictionary<char, int>(mistakeCount),
                    SkipCount = skipCount,
                    Accuracy = accuracy,
                    Speed = speed
                });
                // A new round makes the results unsaved again, so Exit_Click will prompt.
                isSaved = false;

                txtDisplay.Text = "START:Enter";
                txtInput.Text = "";
                PcTalkerHelper.Speak("入力完了です！エンターキーでスタート");

                // The appended speed is not recorded in lastInfoText, so the next UpdateInfo call
                // rebuilds the info text.
                txtInfo.Text += $"  {speed}字/分";
            }
            else
            {
                ShowLine();
            }
        }

        /// <summary>
        /// Tab toggles focus between the input and display boxes and suppresses the Tab character.
        /// Moving to the display puts the caret and scroll at the top so the line can be read from
        /// its start.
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
        /// Shows the current line, clears the input, announces the line and resets the high-water
        /// mark. The caller must ensure currentLineIndex is within randomLines.
        /// </summary>
        private void ShowLine()
        {
            txtDisplay.Text = randomLines[currentLineIndex];
            txtInput.Text = "";
            txtInput.Focus();

            if (!string.IsNullOrEmpty(randomLines[currentLineIndex]))
            {
                char firstChar = randomLines[currentLineIndex][0];
                // A first character above 0xFF (beyond Latin-1, such as kana or kanji) turns the
                // IME on, and anything else turns it off. For "Wordを使う" the first character 'W'
                // turns it off.
                txtInput.ImeMode = firstChar > 0xFF ? ImeMode.On : ImeMode.Off;
            }

            PcTalkerHelper.Speak(randomLines[currentLineIndex]);

            UpdateInfo();

            txtDisplay.SelectionStart = 0;
            txtDisplay.SelectionLength = 0;
            // Resetting here means the first keystroke on a new line is judged from position 0.
            previousInputLength = 0;

        }

        /// <summary>
        /// Moves past the current line without typing it and counts one skip. The last skip
        /// finishes the round the same way GoToNextLine does. Skipping before a round starts, or
        /// after it ends, does nothing.
        /// </summary>
        private void SkipLine()
        {
            if (currentLineIndex == -1 || isFinished) return;
            skipCount++;
            currentLineIndex++;

            if (currentLineIndex >= randomLines.Count)
            {
                // Always true here because the early return already excluded finished rounds.
                if (!isFinished)
                {
                    isFinished = true;
                    timer.Stop();
                    int totalChars = randomLines.Sum(line => line.Length);
                    int totalMistakes = mistakeCount.Values.Sum();
                    double accuracy;

                    if (skipCount >= randomLines.Count)
                    {
                        accuracy = 0;
                    }
                    else
                    {
                        // Example: 100 characters, 3 mistakes and 2 skips give (100 − 5) / 100 ×
                        // 100 = 95.0%. Skipping every line forces 0% through the branch above.
                        int deductedChars = totalMistakes + skipCount;
                        accuracy = totalChars > 0 ? (double)(totalChars - deductedChars) / totalChars * 100 : 100;
                        accuracy = Math.Max(0, accuracy);
                    }

                    double minutes = (DateTime.Now - startTime).TotalMinutes;
                    int speed = minutes > 0 ? (int)(typedCharCount / minutes) : 0;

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
                // After the final skip the form returns to the START prompt, and Enter begins a
                // fresh round.
                txtDisplay.Text = "START:Enter";
                txtInput.Text = "";
                txtInput.Focus();
                PcTalkerHelper.Speak("エンターキーでスタート");
            }
            else
            {
                ShowLine();
            }

            txtDisplay.SelectionStart = 0;
            txtDisplay.SelectionLength = 0;

            previousInputLength = 0;

            UpdateInfo();
        }

        private void CountMistakes(string expected, string actual)
        {
            int minLen = Math.Min(expected.Length, actual.Length);
            for (int i = 0; i < minLen; i++)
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
        /// Rebuilds the two-line status text: elapsed time, corrections, line position and the
        /// per-character mistake tally. After a round it adds skips, speed and accuracy. It is
        /// called by the timer and after most state changes.
        /// </summary>
        private void UpdateInfo()
        {
            TimeSpan elapsed = TimeSpan.Zero;
            // Before any round (index -1, not finished) elapsed stays zero. Otherwise it is
            // measured from startTime.
            if (currentLineIndex >= 0 && !isFinished)
            {
                elapsed = DateTime.Now - startTime;
            }
            else if (isFinished && startTime != DateTime.MinValue)
            {
                elapsed = DateTime.Now - startTime;
            }

            int remainingLines;
            // The remaining count includes the current line. On the first of 5 lines (index 0) it
            // shows 5, and once finished it shows 0.
            if (randomLines.Count == 0) remainingLines = 0;
            else if (currentLineIndex == -1 && !isFinished) remainingLines = randomLines.Count;
            else if (isFinished) remainingLines = 0;
            else remainingLines = Math.Max(randomLines.Count - currentLineIndex, 0);

            // Each entry prints as the character followed by its count, for example "a2 ", in
            // dictionary enumeration order. No mistakes prints as "0".
            string mistakeStr = "";
            foreach (var kv in mistakeCount)
                mistakeStr += $"{kv.Key}{kv.Value} ";
            if (string.IsNullOrWhiteSpace(mistakeStr)) mistakeStr = "0";

            // Shows 0 when no line is current, which covers both before start and after finish.
            int currentLineNumber = (currentLineIndex >= 0 && currentLineIndex < randomLines.Count) ? currentLineIndex + 1 : 0;
            int totalLineCount = randomLines.Count;

            // Minutes is the 0–59 component of the span, and the trailing digit is tenths of a
            // second, for example 750 ms gives 7.
            string newInfoText =
                $"{elapsed.Minutes:D2}分{elapsed.Seconds:D2}秒{(elapsed.Milliseconds / 100)}  " +
                $"訂正 {correctionCount}  " +
                $"行 {currentLineNumber}/{totalLineCount} 残り {remainingLines}  " +
                Environment.NewLine +
                $"ミス {mistakeStr}";

            // The speed and accuracy here are worked out again with the same formulas as
            // GoToNextLine, using the current time for the minutes.
            if (isFinished)
            {
                string skipStr = skipCount > 0 ? $"Skip{skipCount} " : "";
                double minutes = (DateTime.Now - startTime).TotalMinutes;
                int speed;
                if (typedCharCount == 0) speed = 0;
                else speed = minutes > 0 ? (int)(typedCharCount / minutes) : 0;

                int totalChars = randomLines.Sum(line => line.Length);
                int totalMistakes = mistakeCount.Values.Sum();
                // Each skip deducts one character from accuracy, as in GoToNextLine.
                int skippedChars = Math.Min(skipCount, randomLines.Count);

                double accuracy = totalChars > 0 ? (double)(totalChars - totalMistakes - skippedChars) / totalChars * 100 : 100;
                accuracy = Math.Max(0, accuracy);

                newInfoText += $" {skipStr} 速度 {speed:D2}字/分  正確率 {accuracy:F1}%";
            }

            // テキスト更新のちらつき防止のため、変更がある場合のみ更新
            if (lastInfoText != newInfoText)
            {
                txtInfo.Text = newInfoText;
                lastInfoText = newInfoText;
            }
            txtInfo.SelectionStart = 0;
            // The info box joins the Tab order only before a round starts or after it ends, so Tab
            // while typing moves only between display and input.
            txtInfo.TabStop = (currentLineIndex == -1 || isFinished);
        }
        /// <summary>
        /// Last text written to txtInfo. Rewriting identical text every 100 ms would cause flicker,
        /// so the write is skipped when nothing changed.
        /// </summary>
        private string lastInfoText = "";

        /// <summary>
        /// Menu version of the Ctrl shortcut; it does nothing when no line is current.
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
        /// The form sees keys first because KeyPreview is on. Tab here toggles focus between the
        /// input and display boxes.
        /// </summary>
        private void TypingForm_KeyDown(object sender, KeyEventArgs e)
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
        /// Opens a separate maximized window with the formatted results of every round and the
        /// totals, with its own menu and enlarged drop-down fonts.
        /// </summary>
        private void ShowResults_Click(object sender, EventArgs e)
        {
            string text = BuildResultsText();
            // 結果表示用フォームに、テキストを拡大表示（メニュー付き）
            Form resultsForm = new Form
            {
                Text = "成績ページ",
                BackColor = Color.Black,
                ForeColor = Color.White,
                WindowState = FormWindowState.Maximized
            };

            // メニューバー作成
            var menuStripResults = MenuHelper.CreateMenuStrip();

            var fileMenu = new ToolStripMenuItem("ファイル(&F)");
            var closeItem = new ToolStripMenuItem("閉じる(&X)", null, (s, ev) => resultsForm.Close(), Keys.Alt | Keys.F4);
            fileMenu.DropDownItems.Add(closeItem);

            menuStripResults.Items.Add(fileMenu);

            // Same font swap as the main menus: the original font is kept in Tag while the
            // drop-down shows 26 pt text.
            fileMenu.DropDownOpening += (s, ev) => {
                foreach (ToolStripItem item in fileMenu.DropDownItems)
                {
                    item.Tag = item.Font;
                    item.Font = new Font(item.Font.FontFamily, 26);
                }
            };
            fileMenu.DropDownClosed += (s, ev) => {
                foreach (ToolStripItem item in fileMenu.DropDownItems)
                {
                    if (item.Tag is Font f)
                        item.Font = f;
                }
            };

            // The menu is added before the fill panel, and the panel's top padding of 60 keeps the
            // text clear of the menu bar.
            resultsForm.MainMenuStrip = menuStripResults;
            resultsForm.Controls.Add(menuStripResults);

            // 成績テキストパネル作成
            Panel panelResults = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 60, 0, 0) };

            TextBox txtResults = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ReadOnly = true,
                BackColor = Color.Black,
                ForeColor = Color.White,
                Font = new Font("Meiryo", 46),
                ScrollBars = ScrollBars.Vertical,
                Text = text,
                BorderStyle = BorderStyle.None,
            };
            panelResults.Controls.Add(txtResults);

            resultsForm.Controls.Add(panelResults);

            // Puts the caret at the very start so reading begins at the first line of the results.
            txtResults.SelectionStart = 0;
            txtResults.SelectionLength = 0;
            txtResults.ScrollToCaret();

            resultsForm.Show();
        }

        /// <summary>
        /// Writes the same text as the results page to a user-chosen file in UTF-8. isSaved is set
        /// only when the dialog is confirmed.
        /// </summary>
        private void ExportResults_Click(object sender, EventArgs e)
        {
            string text = BuildResultsText();
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "テキストファイル (*.txt)|*.txt";
                sfd.FileName = "入力練習成績.txt";
                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    File.WriteAllText(sfd.FileName, text, Encoding.UTF8);
                    isSaved = true;
                }
            }
        }

        /// <summary>
        /// Formats today's date, one block per round (time, corrections, mistakes, skips, speed,
        /// accuracy) and a totals section with averaged time, speed and accuracy.
        /// </summary>
        private string BuildResultsText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"{DateTime.Now.ToString("yyyy年M月d日")}");

            int count = 1;
            foreach (RoundResult r in roundResults)
            {
                sb.AppendLine($"{count}回目");
                // TotalMinutes is used here, so rounds longer than an hour still show all their
                // minutes.
                sb.AppendLine($"{(int)r.Elapsed.TotalMinutes:D2}分{r.Elapsed.Seconds:D2}秒{(r.Elapsed.Milliseconds / 100)}");
                sb.AppendLine($"訂正 {r.CorrectionCount}");
                string mistakeStr = GetMistakeString(r, false);
                if(string.IsNullOrWhiteSpace(mistakeStr)) mistakeStr ="0";


                sb.AppendLine($"ミス {mistakeStr}");
                sb.AppendLine($"スキップ {r.SkipCount}");
                sb.AppendLine($"入力速度 {r.Speed}字/分");
                sb.AppendLine($"正確率 {r.Accuracy:F1}%");
                count++;
                // Puts a blank line between round blocks but not after the last one.
                if (count <= roundResults.Count) sb.AppendLine();
            }

            // 累計
            sb.AppendLine();

            int totalCorrections = 0;
            int totalSkips = 0;
            double totalSpeedAll = 0;
            double totalAccuracyAll = 0;

            long totalElapsedTicks = 0L;
            int validElapsedCount = 0;

            foreach (var r in roundResults)
            {
                totalCorrections += r.CorrectionCount;
                totalSkips += r.SkipCount;
                totalSpeedAll += r.Speed;
                totalAccuracyAll += r.Accuracy;

                // Only durations above zero and under a year count toward the average time. Rounds
                // outside that range are left out of both the sum and the divisor.
                if (r.Elapsed > TimeSpan.Zero && r.Elapsed.TotalDays < 365)
                {
                    totalElapsedTicks += r.Elapsed.Ticks;
                    validElapsedCount++;
                }
            }

            int roundCount = roundResults.Count;
            // Average speed and accuracy cover all rounds and are plain means of the per-round
            // values. For example, speeds of 60 and 75 average to 67 after truncation.
            int avgSpeed = roundCount > 0 ? (int)(totalSpeedAll / roundCount) : 0;
            double avgAccuracy = roundCount > 0 ? totalAccuracyAll / roundCount : 0;

            string avgTimeStr = "00分00秒0";
            if (validElapsedCount > 0)
            {
                // Averaging raw ticks keeps sub-second precision before the mean is split into
                // minutes, seconds and tenths.
                long avgTicks = totalElapsedTicks / validElapsedCount;
                TimeSpan avgElapsed = TimeSpan.FromTicks(avgTicks);
                int avgMinutes = (int)avgElapsed.TotalMinutes;
                int avgSeconds = avgElapsed.Seconds;
                int avgDeciSec = avgElapsed.Milliseconds / 100;
                avgTimeStr = $"{avgMinutes:D2}分{avgSeconds:D2}秒{avgDeciSec}";
            }

            sb.AppendLine("【累計】");
            sb.AppendLine($"平均時間 {avgTimeStr}");
            sb.AppendLine($"訂正 {totalCorrections}");
            sb.AppendLine($"ミス {GetMistakeStringAll(roundResults)}");
            sb.AppendLine($"スキップ {totalSkips}");
            sb.AppendLine($"入力速度 {avgSpeed}字/分");
            sb.AppendLine($"正確率 {avgAccuracy:F1}%");

            return sb.ToString();
        }

        /// <summary>
        /// Formats one round's mistake tally as character-count pairs. With skipIncluded set it
        /// also appends the skip count.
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
        /// Merges every round's per-character tallies into one dictionary and formats it the same
        /// way. For example, rounds with a1 and a2 b1 give "a3 b1 ".
        /// </summary>
        private string GetMistakeStringAll(List<RoundResult> rounds)
        {
            Dictionary<char, int> combined = new Dictionary<char, int>();
            foreach (var r in rounds)
            {
                foreach (var kv in r.Mistakes)
                {
                    if (!combined.ContainsKey(kv.Key)) combined[kv.Key] = 0;
                    combined[kv.Key] += kv.Value;
                }
            }

            StringBuilder sb = new StringBuilder();
            foreach (var kv in combined)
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
            if (r.SkipCount > 0) sb.Append($"Skip{r.SkipCount}");
            return sb.ToString();
        }

        /// <summary>
        /// Saves the whole session as JSON in a file with a .txt extension: the lines, position,
        /// counters, mistakes, finished rounds and the elapsed time of the round in progress.
        /// </summary>
        private void ContinueSave_Click(object sender, EventArgs e)
        {
            try
            {
                using (SaveFileDialog sfd = new SaveFileDialog())
                {
                    sfd.Filter = "テキストファイル (*.txt)|*.txt";
                    sfd.FileName = "継続アシスト.txt";
                    if (sfd.ShowDialog() == DialogResult.OK)
                    {
                        // The elapsed span is stored instead of startTime, so the clock can be
                        // rebuilt relative to the moment of loading.
                        var continueData = new ContinueData
                        {
                            OriginalLines = originalLines,
                            RandomLines = randomLines,
                            CurrentLineIndex = currentLineIndex,
                            CorrectionCount = correctionCount,
                            SkipCount = skipCount,
                            TypedCharCount = typedCharCount,
                            MistakeCount = mistakeCount,
                            RoundResults = roundResults,
                            ElapsedTime = currentLineIndex >= 0 ? DateTime.Now - startTime : TimeSpan.Zero
                        };
                        // Serialization or write failures fall through to the catch and are
                        // reported in a message box.
                        string jsonStr = JsonSerializer.Serialize(continueData);
                        File.WriteAllText(sfd.FileName, jsonStr, Encoding.UTF8);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存に失敗しました: " + ex.Message);
            }
        }



        /// <summary>
        /// Restores a session saved by ContinueSave_Click. Missing collections fall back to empty
        /// ones, and the clock is rebuilt from the saved elapsed time. The form then resumes on the
        /// saved line or returns to the START prompt.
        /// </summary>
        private void ContinueLoad_Click(object sender, EventArgs e)
        {
            try
            {
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Filter = "テキストファイル (*.txt)|*.txt";
                    ofd.FileName = "継続アシスト.txt";
                    if (ofd.ShowDialog() == DialogResult.OK)
                    {
                        string jsonStr = File.ReadAllText(ofd.FileName, Encoding.UTF8);
                        var continueData = JsonSerializer.Deserialize<ContinueData>(jsonStr);
                        if (continueData != null)
                        {
                            // The ?? fallbacks guard against null collections in the JSON, so
                            // later code can index and sum without null checks.
                            originalLines = continueData.OriginalLines ?? new List<string>();
                            randomLines = continueData.RandomLines ?? new List<string>();
                            currentLineIndex = continueData.CurrentLineIndex;
                            correctionCount = continueData.CorrectionCount;
                            skipCount = continueData.SkipCount;
                            typedCharCount = continueData.TypedCharCount;
                            mistakeCount = continueData.MistakeCount ?? new Dictionary<char, int>();
                            roundResults = continueData.RoundResults ?? new List<RoundResult>();
                            previousInputLength = 0;
                            // Shifting startTime back by the saved span makes the timer and the
                            // final speed continue from where they stopped. A negative or zero
                            // span restarts at zero.
                            startTime = DateTime.Now - (continueData.ElapsedTime > TimeSpan.Zero ? continueData.ElapsedTime : TimeSpan.Zero);

                            // A session saved after the last line holds an index equal to the line
                            // count. It is reset to -1, so Enter starts a new round.
                            if (currentLineIndex >= randomLines.Count)
                            {
                                currentLineIndex = -1;
                                isFinished = false;
                                txtDisplay.Text = "START:Enter";
                                txtInput.Text = "";
                                txtInput.Focus();
                                UpdateInfo();
                            }
                            else if (currentLineIndex >= 0 && currentLineIndex < randomLines.Count)
                            {
                                // The timer starts only when resuming mid-round, after ShowLine
                                // has displayed the saved line.
                                isFinished = false;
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
            catch (Exception ex)
            {
                MessageBox.Show("読み込みに失敗しました: " + ex.Message);
            }
        }

        /// <summary>
        /// Snapshot of one finished round. The mistake dictionary is a separate copy, so later
        /// rounds do not change it.
        /// </summary>
        private class RoundResult
        {
            public TimeSpan Elapsed { get; set; }
            public int CorrectionCount { get; set; }
            public Dictionary<char, int> Mistakes { get; set; } = new Dictionary<char, int>();
            public int SkipCount { get; set; } = 0;
            /// <summary>
            /// Defaults are used only when a field is missing from loaded JSON; every round created
            /// in this form sets all values.
            /// </summary>
            public double Accuracy { get; set; } = 100.0;
            public int Speed { get; set; } = 0;
        }

        /// <summary>
        /// Shape of the JSON session file; its property names are the keys written and read back.
        /// </summary>
        private class ContinueData
        {
            public List<string> OriginalLines { get; set; } = new List<string>();
            public List<string> RandomLines { get; set; } = new List<string>();
            /// <summary>
            /// The -1 default matches the form's not-started state when the value is absent.
            /// </summary>
            public int CurrentLineIndex { get; set; } = -1;
            public int CorrectionCount { get; set; } = 0;
            public int SkipCount { get; set; } = 0;
            public int TypedCharCount { get; set; } = 0;
            public Dictionary<char, int> MistakeCount { get; set; } = new Dictionary<char, int>();
            public TimeSpan ElapsedTime { get; set; } = TimeSpan.Zero;
            public List<RoundResult> RoundResults { get; set; } = new List<RoundResult>();
        }
    }
}
