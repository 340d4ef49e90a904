/*
 * Runs a symbol-typing time trial in a maximized Windows Forms window. Space shuffles the 21
 * symbols of symbolKeySequence and starts a stopwatch. Each KeyPress is checked against the symbol
 * at currentIndex, and the run ends once every symbol has been typed correctly. timer.Enabled
 * works as the run-in-progress flag that the key handlers, display update and guide code all test.
 * Misses are counted per expected symbol, and each finished run is stored as a short text block in
 * results, which the results page and the export parse back by line position. The current symbol,
 * the finger guide and the scores are copied to the clipboard along the way, and closing offers to
 * save unsaved results.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.IO;

namespace mojikanakun
{
    public class SymbolsForm : Form
    {
        /// <summary>
        /// The labels are created in BuildLayout; the null! initializers only silence nullable
        /// warnings until then.
        /// </summary>
        private Label lblGuide = null!, lblLetter = null!, lblStart = null!;
        private Label lblTimer = null!, lblAccuracy = null!, lblError = null!, lblErrorDetails = null!;
        /// <summary>
        /// Starting folder for the save dialog: loaded from the LastFolder setting in the
        /// constructor and written back to that setting after each accepted save.
        /// </summary>
        string lastFolder;
        /// <summary>
        /// Measures the current run; StartTest restarts it and EndTest stops it, so the shown time
        /// covers only the time from Space to the last correct key.
        /// </summary>
        private Stopwatch stopwatch = new();
        /// <summary>
        /// Ticks every 100 ms to refresh lblTimer. Its Enabled state also marks a run in progress,
        /// so Space starts a run only while it is stopped and key presses are scored only while it
        /// runs.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new();
        /// <summary>
        /// Index in symbols of the symbol the user must type next; the run ends when it reaches
        /// symbols.Count.
        /// </summary>
        private int currentIndex = 0;
        /// <summary>
        /// False right after StartTest so that the first KeyPress of a run is discarded.
        /// </summary>
        private bool hasFirstKeyBeenPressed = false;
        /// <summary>
        /// Symbol order of the current run: table order until the first start, then a fresh shuffle
        /// each run. Its Count also stands for the number of correct presses in the accuracy
        /// figure.
        /// </summary>
        private List<string> symbols = new();

        // 記号 -> (手, 指, 行) の定義
        private readonly List<(string Symbol, string Finger, string Row)> symbolKeySequence = new()
        {
            ("!", "左 小指", "シフト＋数字段"),
            ("@", "右 小指", "上"),
            ("#", "左 中指", "シフト＋数字段"),
            ("$", "左 人差し指", "シフト＋数字段"),
            ("%", "左 人差し指", "シフト＋数字段"),
            ("&", "右 人差し指", "シフト＋数字段"),
            ("*", "右 小指", "シフト＋ホーム段"),
            ("(", "右 中指", "シフト＋数字段"),
            (")", "右 薬指", "シフト＋数字段"),
            ("_", "右 小指", "シフト＋下"),
            ("+", "右 小指", "シフト＋ホーム段"),
            (":", "右 小指", "ホーム段"),
            ("\\", "右 小指", "数字段"),
            ("<", "右 中指", "シフト＋下"),
            (">", "右 薬指", "シフト＋下"),
            ("?", "右 小指", "シフト＋下"),
            ("[", "右 小指", "上段"),
            ("]", "右 薬指", "ホーム段"),
            ("-", "右 小指", "数字段"),
            ("'", "右 人差し指", "シフト＋数字段"),
            ("=", "右 薬指", "シフト＋数字段")
        };

        // 誤キーカウント
        private Dictionary<string, int> errorCounts = new();
        /// <summary>
        /// Per-symbol misses summed over every finished run in this session; it is never cleared,
        /// so the totals on the results page and in the export cover all runs.
        /// </summary>
        private Dictionary<string, int> totalErrorCounts = new();
        /// <summary>
        /// While true, the finger and row for the current target are shown and copied to the
        /// clipboard during a run.
        /// </summary>
        private bool showGuide = false;
        private MenuStrip menuStrip = null!;
        private List<string> results = new();
        /// <summary>
        /// Reset after every finished run and set only after a file is written; FormClosing checks
        /// it to decide whether to ask about saving.
        /// </summary>
        private bool isResultExported = false;
        private int playCount = 0;
        /// <summary>
        /// Supplies the random sort keys that shuffle the symbols in StartTest.
        /// </summary>
        private readonly Random rng = new();

        public SymbolsForm()
        {
            Text = "記号 タイムトライアル";
            BackColor = Color.Black;
            ForeColor = Color.White;
            WindowState = FormWindowState.Maximized;
            // Lets the form's KeyDown and KeyPress handlers see keys before any focused child
            // control, so typing is scored whatever has focus.
            KeyPreview = true;

            // シンボル一覧初期化
            symbols = symbolKeySequence.Select(x => x.Symbol).ToList();

            BuildMenu();
            BuildLayout();
            timer.Interval = 100;
            timer.Tick += (s, e) => UpdateTimer();
            KeyDown += SymbolsForm_KeyDown;
            KeyPress += SymbolsForm_KeyPress;
            Resize += (s, e) => ResizeFonts();
            // On first display the fonts are sized to the real window, the initial scores are
            // shown, and a start prompt goes to the clipboard. Here and elsewhere clipboard
            // exceptions are swallowed, so a busy clipboard cannot stop the form.
            Shown += (s, e) => { ResizeFonts(); UpdateDisplay(); try { Clipboard.SetText("スペースキーでスタート"); } catch { } };
            this.FormClosing += SymbolsForm_FormClosing;

            // フォルダ記憶（起動時に復元、直近保存で更新）
            lastFolder = Properties.Settings.Default.LastFolder;
            // Falls back to the Documents folder when no folder was stored or the stored one no
            // longer exists.
            if (string.IsNullOrEmpty(lastFolder) || !Directory.Exists(lastFolder))
                lastFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        /// <summary>
        /// Builds the File, Settings and Help menus and puts the strip on the form as its main
        /// menu.
        /// </summary>
        private void BuildMenu()
        {
            // メニュー
            menuStrip = MenuHelper.CreateMenuStrip();
            ToolStripMenuItem fileMenu = new("ファイル(&F)");
            fileMenu.DropDownItems.Add("成績ページ(&R)", null, ShowResultsPage);
            fileMenu.DropDownItems.Add("成績保存(&D)", null, ExportResults);
            fileMenu.DropDownItems.Add("終了(&X)", null, (s, e) => this.Close());
            ToolStripMenuItem settingsMenu = new("設定(&S)");
            settingsMenu.DropDownItems.Add("指ガイドあり(&G)", null, (s, e) => { showGuide = true; UpdateDisplay(); });
            // Turning the guide off clears its label at once, because UpdateDisplay writes the
            // guide only while it is on.
            settingsMenu.DropDownItems.Add("指ガイドなし(&N)", null, (s, e) => { showGuide = false; lblGuide.Text = ""; UpdateDisplay(); });
            menuStrip.Items.Add(fileMenu);
            // While the menu is open, each item is drawn at 26 pt. Its own font is parked in its
            // Tag so that DropDownClosed can put it back.
            fileMenu.DropDownOpening += (s, e) =>
            {
                foreach (ToolStripItem i in fileMenu.DropDownItems)
                {
                    i.Tag = i.Font;
                    i.Font = new Font(i.Font.FontFamily, 26f);
                }
            };
            fileMenu.DropDownClosed += (s, e) =>
            {
                foreach (ToolStripItem i in fileMenu.DropDownItems)
                {
                    // Only items whose Tag holds a parked Font are restored.
                    if (i.Tag is Font oldFont)
                        i.Font = oldFont;
                }
            };
            menuStrip.Items.Add(settingsMenu);
            settingsMenu.DropDownOpening += (s, e) =>
            {
                foreach (ToolStripItem i in settingsMenu.DropDownItems)
                {
                    i.Tag = i.Font;
                    i.Font = new Font(i.Font.FontFamily, 26f);
                }
            };
            settingsMenu.DropDownClosed += (s, e) =>
            {
                foreach (ToolStripItem i in settingsMenu.DropDownItems)
                {
                    if (i.Tag is Font oldFont)
                        i.Font = oldFont;
                }
            };
            MainMenuStrip = menuStrip;
            Controls.Add(menuStrip);
            // Help opens a separate, non-modal, maximized window with the instructions in a
            // read-only text box.
            ToolStripMenuItem helpMenu = new("ヘルプ(&H)", null, (s, e) =>
            {
                var helpForm = new Form();
                helpForm.Text = "ヘルプ";
                helpForm.WindowState = FormWindowState.Maximized;
                helpForm.StartPosition = FormStartPosition.CenterParent;
                TextBox helpTextBox = new TextBox();
                helpTextBox.Multiline = true;
                helpTextBox.Dock = DockStyle.Fill;
                helpTextBox.ScrollBars = ScrollBars.Vertical;
                helpTextBox.ReadOnly = true;
                helpTextBox.BackColor = Color.Black;
                helpTextBox.ForeColor = Color.White;
                helpTextBox.Font = new Font("Meiryo", 26f);
                this.KeyPreview = true;
                helpTextBox.Text =
               "\r\n>>Escでヘルプ終了<<\r\n\r\n記号 タイムトライアル\r\nSpaceキーでスタートします。\r\n記号がランダムに表示されるので、そのキーを、ホームポジションを意識して打つ練習をします。\r\n設定で指ガイドあり／なしを切り替えられます。\r\nファイル→成績ページで、成績を見られます。\r\nファイル→成績保存で、成績を任意の場所に保存できます。ファイル名の変更も可能です。\r\n\r\n>>Escでヘルプ終了<<\r\n                ";
                // Puts the caret at the start of the text with nothing selected.
                helpTextBox.SelectionStart = 0;
                helpTextBox.SelectionLength = 0;
                helpForm.Controls.Add(helpTextBox);
                helpForm.KeyDown += (sender, e) =>
                {
                    if (e.KeyCode == Keys.Escape)
                    {
                        helpForm.Close();
                    }
                };
                // Escape is also caught on the text box, which holds the focus, and marked handled
                // there.
                helpTextBox.KeyDown += (sender, e) =>
                {
                    if (e.KeyCode == Keys.Escape)
                    {
                        helpForm.Close();
                        e.Handled = true;
                    }
                };
                helpForm.Show();
            });
            menuStrip.Items.Add(helpMenu);
        }

        /// <summary>
        /// Splits the window into two halves. The left half holds the target symbol, the finger
        /// guide and the start prompt. The right half lists the timer, accuracy, error total and
        /// per-symbol misses from top to bottom.
        /// </summary>
        private void BuildLayout()
        {
            // 左右2分割
            TableLayoutPanel mainTable = new()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1
            };
            mainTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            mainTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            this.Controls.Add(mainTable);

            TableLayoutPanel panelLeft = new()
            {
                Dock = DockStyle.Fill,
                RowCount = 3
            };
            // The three rows share the left column by these percentage weights, so the target
            // symbol gets the largest share.
            panelLeft.RowStyles.Add(new RowStyle(SizeType.Percent, 60f));
            panelLeft.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            panelLeft.RowStyles.Add(new RowStyle(SizeType.Percent, 20f));
            mainTable.Controls.Add(panelLeft, 0, 0);

            FlowLayoutPanel panelRight = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(20, 80, 20, 20),
                BackColor = Color.MidnightBlue,
            };
            mainTable.Controls.Add(panelRight, 1, 0);

            lblGuide = new Label
            {
                ForeColor = Color.White,
                BackColor = Color.MidnightBlue,
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(0, 10, 0, 0)
            };
            // Mnemonics are off, so a target of & is drawn as itself rather than read as an
            // access-key marker.
            lblLetter = new Label
            {
                ForeColor = Color.Yellow,
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                UseMnemonic = false
            };
            lblStart = new Label
            {
                ForeColor = Color.LightPink,
                BackColor = Color.MidnightBlue,
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(20, 0, 0, 0),
                Text = "START: Space"
            };
            panelLeft.Controls.Add(lblLetter, 0, 0);
            panelLeft.Controls.Add(lblGuide, 0, 1);
            panelLeft.Controls.Add(lblStart, 0, 2);

            lblTimer = new Label { ForeColor = Color.White, AutoSize = true, Text = "00分00秒00" };
            lblAccuracy = new Label { ForeColor = Color.White, AutoSize = true, Text = "正確率 100%" };
            lblError = new Label { ForeColor = Color.White, AutoSize = true, Text = "エラー 0" };
            lblErrorDetails = new Label { ForeColor = Color.White, AutoSize = true, Text = "" };
            panelRight.Controls.Add(lblTimer);
            panelRight.Controls.Add(lblAccuracy);
            panelRight.Controls.Add(lblError);
            panelRight.Controls.Add(lblErrorDetails);
        }

        /// <summary>
        /// Scales fonts to the client height, with minimums. At a height of 1000 px the symbol gets
        /// 180 pt, the other labels 50 pt and the guide a 100 px top padding. At 100 px the
        /// minimums apply, giving 24 pt and 10 pt.
        /// </summary>
        private void ResizeFonts()
        {
            // Skips sizing while the client area has no height, as when the window is minimized.
            if (ClientSize.Height <= 0) return;
            float letterSize = Math.Max(24, (ClientSize.Height * 0.18f));
            float otherSize = Math.Max(10, (ClientSize.Height * 0.05f));
            lblLetter.Font = new Font("Meiryo", letterSize);
            lblGuide.Font = new Font("Meiryo", otherSize);
            lblStart.Font = new Font("Meiryo", otherSize);
            lblTimer.Font = new Font("Meiryo", otherSize);
            lblAccuracy.Font = new Font("Meiryo", otherSize);
            lblError.Font = new Font("Meiryo", otherSize);
            lblErrorDetails.Font = new Font("Meiryo", otherSize);
            // lblGuideの上部に隙間を追加
            int topMargin = (int)(ClientSize.Height * 0.1);
            lblGuide.Padding = new Padding(0, topMargin, 0, 0);
        }

        private void SymbolsForm_KeyDown(object? sender, KeyEventArgs e)
        {
            // Space starts a run only when none is in progress; during a run Space goes on to
            // KeyPress and is scored like any other key.
            if (e.KeyCode == Keys.Space && !timer.Enabled)
            {
                StartTest();
                e.Handled = true;
            }
        }

        private void SymbolsForm_KeyPress(object? sender, KeyPressEventArgs e)
        {
            // Key presses between runs are ignored.
            if (!timer.Enabled) return;
            // Setting Handled in KeyDown does not stop the KeyPress of the Space that started the
            // run. So the first KeyPress after StartTest is dropped rather than counted as a miss.
            if (!hasFirstKeyBeenPressed)
            {
                hasFirstKeyBeenPressed = true;
                return;
            }
            // 正しい記号と比較
            string correct = symbols[currentIndex];
            string input = e.KeyChar.ToString();

            // JIS配列日本語キーボードで「\」は「¥」や人によるが「Shift＋¥」で入力される場合があるので特別処理
            if (correct == "\\")
            {
                // 日本語キーボードの¥や全角¥で入力された場合
                if (e.KeyChar == '\\' || e.KeyChar == '¥' || e.KeyChar == '￥')
                {
                    input = "\\";
                }
            }
            // A correct key moves to the next symbol; the last correct key ends the run before the
            // display could index past the list.
            if (input == correct)
            {
                currentIndex++;
                if (currentIndex >= symbols.Count)
                {
                    EndTest();
                    return;
                }
                UpdateDisplay();
                ReadCurrentSymbol();
            }
            else
            {
                // A miss is charged to the symbol that was expected, not to the character typed,
                // and that symbol stays the target.
                if (errorCounts.ContainsKey(correct))
                    errorCounts[correct]++;
                else
                    errorCounts[correct] = 1;
                // The unchanged target is copied to the clipboard again after a miss.
                UpdateDisplay();
                ReadCurrentSymbol();
            }
        }

        // テストスタート
        private void StartTest()
        {
            // Resets only per-run state; totalErrorCounts and results span the whole session and
            // are kept.
            currentIndex = 0;
            errorCounts.Clear();
            hasFirstKeyBeenPressed = false;
            lblTimer.Text = "00分00秒00";
            lblAccuracy.Text = "正確率 100%";
            lblError.Text = "エラー 0";
            lblErrorDetails.Text = "";
            // ランダム並べ替え
            symbols = symbolKeySequence.Select(x => x.Symbol).OrderBy(_ => rng.Next()).ToList();
            stopwatch.Restart();
            timer.Start();
            lblStart.Text = "";
            // The first target is set directly because UpdateDisplay is not called here.
            lblLetter.Text = symbols[currentIndex];
            if (showGuide)
                ShowGuide(currentIndex); // ガイドを更新
            // The symbol is copied before the delayed guide copy fires, so with the guide on, the
            // clipboard holds the guide text half a second later.
            ReadCurrentSymbol();
        }

        // テスト終了
        private void EndTest()
        {
            stopwatch.Stop();
            timer.Stop();
            UpdateTimer();
            lblStart.Text = "START: Space";
            lblLetter.Text = "";
            lblGuide.Text = "";

            // 総誤打数集計
            foreach (var kv in errorCounts)
            {
                if (totalErrorCounts.ContainsKey(kv.Key))
                    totalErrorCounts[kv.Key] += kv.Value;
                else
                    totalErrorCounts[kv.Key] = kv.Value;
            }

            playCount++; // 回数を増やす
            // 今回の誤打数フォーマット
            string errorString = string.Join(" ", errorCounts.Select(kv => $"{kv.Key}{kv.Value}"));

            // 結果を最大4行で保存
            string resultBlock = $"{lblTimer.Text}\n{lblAccuracy.Text}\nエラー {errorCounts.Values.Sum()}";
            if (!string.IsNullOrEmpty(errorString))
                resultBlock += "\n" + errorString;
            results.Add(resultBlock);
            // A new run makes any earlier saved file out of date.
            isResultExported = false;

            // クリップボード
            string clipText = $"{lblTimer.Text}、{lblAccuracy.Text}、エラー {errorCounts.Values.Sum()}";
            if (!string.IsNullOrEmpty(errorString))
                clipText += "、" + errorString;
            clipText += "、スペースキーでスタート";
            // The run summary, followed by a start prompt, is placed on the clipboard.
            try { Clipboard.SetText(clipText); } catch { }

            // With the timer stopped, UpdateDisplay recomputes the final scores and leaves the
            // cleared symbol and guide labels empty.
            UpdateDisplay();
        }

        // タイマー表示
        private void UpdateTimer()
        {
            var elapsed = stopwatch.Elapsed;
            // Shows minutes, seconds and hundredths: 83.456 s becomes 01分23秒45. Only the minutes
            // component is used, so whole hours do not appear.
            lblTimer.Text = $"{elapsed.Minutes:D2}分{elapsed.Seconds:D2}秒{(elapsed.Milliseconds / 10):D2}";
        }

        // 画面表示
        private void UpdateDisplay()
        {
            // The target is updated only during a run, so after EndTest the cleared label stays
            // empty.
            if (timer.Enabled && currentIndex < symbols.Count)
                lblLetter.Text = symbols[currentIndex];
            lblError.Text = $"エラー {errorCounts.Values.Sum()}";
            // Accuracy counts one correct press per symbol plus every miss. 21 symbols with 3
            // misses give 21 / 24 = 87.5%. The 100 branch applies only to an empty symbol list.
            int totalTyped = symbols.Count + errorCounts.Values.Sum();
            double accuracy = (totalTyped == 0) ? 100 : (100.0 * symbols.Count / totalTyped);
            lblAccuracy.Text = $"正確率 {accuracy:0.0}%";
            // This label keeps mnemonics on, so & is doubled to be shown as itself instead of
            // underlining the next character.
            lblErrorDetails.Text = string.Join("  ", errorCounts.Select(kv => $"{kv.Key.Replace("&", "&&")}{kv.Value}"));
            // ガイドも現在の記号に合わせて更新
            if (showGuide && timer.Enabled && currentIndex < symbols.Count)
                ReadGuide();
        }

        // 現在の記号をクリップボードにコピー
        private void ReadCurrentSymbol()
        {
            // The index check makes a call after the last symbol do nothing.
            if (currentIndex < symbols.Count)
                try { Clipboard.SetText(symbols[currentIndex]); } catch { }
        }

        // 指ガイドを表示（該当がない記号の場合はスキップ）
        private void ShowGuide(int index)
        {
            // Clears the guide when no run is active or the index is past the end.
            if (!timer.Enabled || index >= symbols.Count)
            {
                lblGuide.Text = "";
                return;
            }
            string symbol = symbols[index];
            // When nothing matches, FirstOrDefault returns a tuple whose Symbol is null, and the
            // next check catches that.
            var seq = symbolKeySequence.FirstOrDefault(x => x.Symbol == symbol);
            if (!string.IsNullOrEmpty(seq.Symbol))
            {
                lblGuide.Text = seq.Finger + "\n" + seq.Row;
                // A one-shot 500 ms timer copies the guide after the symbol copy. It reads
                // lblGuide.Text when it fires, so it copies whatever guide is shown then, and it
                // stops and disposes itself after its single tick.
                var delay = new System.Windows.Forms.Timer { Interval = 500 };
                delay.Tick += (s, e) =>
                {
                    try { Clipboard.SetText(lblGuide.Text); } catch { }
                    delay.Stop();
                    delay.Dispose();
                };
                delay.Start();
            }
        }

        // 指ガイドを表示（該当がない記号の場合はスキップ）
        private void ReadGuide()
        {
            // Same lookup and delayed copy as ShowGuide, but for currentIndex. It has no run check
            // of its own because UpdateDisplay checks before calling it.
            if (currentIndex >= symbols.Count) return;
            string nextSymbol = symbols[currentIndex];
            var seq = symbolKeySequence.FirstOrDefault(x => x.Symbol == nextSymbol);
            if (!string.IsNullOrEmpty(seq.Symbol))
            {
                lblGuide.Text = seq.Finger + "\n" + seq.Row;
                var delay = new System.Windows.Forms.Timer { Interval = 500 };
                delay.Tick += (s, e) =>
                {
                    try { Clipboard.SetText(lblGuide.Text); } catch { }
                    delay.Stop();
                    delay.Dispose();
                };
                delay.Start();
            }
        }

        /// <summary>
        /// Builds a dated report of every run plus session averages and shows it in a modal
        /// ResultsForm.
        /// </summary>
        private void ShowResultsPage(object? sender, EventArgs e)
        {
            if (results.Count == 0)
            {
                MessageBox.Show("表示する成績がありません。");
                return;
            }

            // タイトルスタイルで整形
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(DateTime.Now.ToString("yyyy年M月d日"));
            sb.AppendLine();

            // 各回の成績
            for (int i = 0; i < results.Count; i++)
            {
                sb.AppendLine($"{i + 1}回目");
                using var reader = new StringReader(results[i]);
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    sb.AppendLine(line);
                }
                sb.AppendLine();
            }

            // 累計
            if (results.Count > 0)
            {
                TimeSpan totalTime = TimeSpan.Zero;
                foreach (var r in results)
                {
                    using var reader = new StringReader(r);
                    string? timeLine = reader.ReadLine();
                    if (!string.IsNullOrEmpty(timeLine))
                    {
                        int minute = int.Parse(timeLine.Substring(0, 2));
                        int second = int.Parse(timeLine.Substring(3, 2));
                        int milli = int.Parse(timeLine.Substring(6, 2));
                        totalTime += new TimeSpan(0, 0, minute, second, milli * 10);
                    }
                }

                // For example, runs of 60.00 s and 90.00 s average to 75 s, shown as 01分15秒00.
                TimeSpan avgTime = TimeSpan.FromMilliseconds(totalTime.TotalMilliseconds / results.Count);

                double totalAcc = 0;
                foreach (var r in results)
                {
                    // The accuracy line is found by its prefix. Removing 正確率 and % from 正確率 87.5%
                    // and trimming leaves 87.5.
                    string? acc = r.Split('\n').FirstOrDefault(l => l.StartsWith("正確率"));
                    if (!string.IsNullOrEmpty(acc))
                    {
                        string num = acc.Replace("正確率", "").Replace("%", "").Trim();
                        if (double.TryParse(num, out double val))
                            totalAcc += val;
                    }
                }

                double avgAcc = totalAcc / results.Count;
                // The error total comes from the session tally, not from the stored blocks.
                int totalErrors = totalErrorCounts.Values.Sum();

                sb.AppendLine("【累計】");
                sb.AppendLine($"平均時間　{avgTime.Minutes:D2}分{avgTime.Seconds:D2}秒{(avgTime.Milliseconds / 10):D2}");
                sb.AppendLine($"平均正確率　{avgAcc:0.0}%");
                sb.AppendLine($"エラー合計　{totalErrors}");

                // ミス集計
                if (totalErrorCounts.Count > 0)
                {
                    // Per-symbol totals are ordered by key with the default string comparer.
                    string errors = string.Join(" ", totalErrorCounts.OrderBy(kv => kv.Key)
                        .Select(kv => $"{kv.Key}{kv.Value}"));
                    sb.AppendLine($"ミス　{errors}");
                }
            }

            // Shown modally and disposed once closed.
            using var resultsForm = new ResultsForm(sb.ToString());
            resultsForm.ShowDialog();
        }

        /// <summary>
        /// Writes the same report as the results page to a text file the user picks, and remembers
        /// the chosen folder.
        /// </summary>
        private void ExportResults(object? sender, EventArgs e)
        {
            if (results.Count == 0)
            {
                MessageBox.Show("保存する成績がありません");
                return;
            }

            // フォルダを指定
            using SaveFileDialog dlg = new SaveFileDialog();
            {
                dlg.FileName = "記号成績.txt";
                dlg.Filter = "テキストファイル (*.txt)|*.txt";
                dlg.Title = "成績を保存";
                dlg.InitialDirectory = lastFolder;
            }
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                // 保存先フォルダを記憶
                lastFolder = Path.GetDirectoryName(dlg.FileName) ?? lastFolder;
                Properties.Settings.Default.LastFolder = lastFolder;
                Properties.Settings.Default.Save();

                using StreamWriter sw = new StreamWriter(dlg.FileName, false, new UTF8Encoding(true));
                {
                    // The file is written as UTF-8 with a byte-order mark, replacing any existing
                    // file of that name.
                    sw.WriteLine(DateTime.Now.ToString("yyyy年M月d日"));
                    sw.WriteLine();

                    // 回ごとの成績
                    for (int i = 0; i < results.Count; i++)
                    {
                        sw.WriteLine($"{i + 1}回目");
                        var lines = results[i].Split('\n');
                        foreach (var line in lines)
                        {
                            // Backslashes are written to the file as ¥.
                            sw.WriteLine(line.Replace("\\", "¥"));
                        }
                        sw.WriteLine();
                    }

                    // 累計
                    int totalErrors = totalErrorCounts.Values.Sum();
                    // Here keys are ordered ordinally, again with \ written as ¥.
                    string totalErrorsString = string.Join(" ", totalErrorCounts.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                        .Select(kv => $"{kv.Key.Replace("\\", "¥")}{kv.Value}"));
                    // 平均時間
                    TimeSpan totalTime = TimeSpan.Zero;
                    double totalAcc = 0;

                    for (int i = 0; i < results.Count; i++)
                    {
                        var lines = results[i].Split('\n');
                        var lineTime = lines[0];
                        // Same fixed positions as on the results page.
                        int min = int.Parse(lineTime.Substring(0, 2));
                        int sec = int.Parse(lineTime.Substring(3, 2));
                        int msec = int.Parse(lineTime.Substring(6, 2));
                        totalTime += new TimeSpan(0, 0, min, sec, msec * 10);

                        var lineAcc = lines[1];
                        // Cuts the four-character prefix (正確率 plus a space) and the trailing %.
                        // 正確率 87.5% has 9 characters, so Substring(4, 4) gives 87.5, parsed with
                        // double.Parse.
                        string num = lineAcc.Substring(4, lineAcc.Length - 5);
                        totalAcc += double.Parse(num);
                    }
                    // The average is taken in ticks with integer division.
                    TimeSpan avgTime = new TimeSpan(totalTime.Ticks / results.Count);
                    double avgAcc = totalAcc / results.Count;

                    sw.WriteLine("【累計】");
                    sw.WriteLine($"平均時間　{avgTime.Minutes:D2}分{avgTime.Seconds:D2}秒{(avgTime.Milliseconds / 10):D2}");
                    sw.WriteLine($"平均正確率　{avgAcc:0.0}%");
                    sw.WriteLine($"エラー合計　{totalErrors}");
                    if (!string.IsNullOrEmpty(totalErrorsString))
                        sw.WriteLine("ミス　" + totalErrorsString);
                }
                // Reached only after the file is written, so a cancelled dialog leaves the flag
                // false.
                isResultExported = true;
            }
        }

        /// <summary>
        /// Before closing, asks whether to save when there are results not saved since the last
        /// run.
        /// </summary>
        private void SymbolsForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            if (!isResultExported && results.Count > 0)
            {
                var result = MessageBox.Show(
                    "成績を保存していません。\n保存しますか？",
                    "確認",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Warning
                );
                if (result == DialogResult.Yes)
                {
                    ExportResults(null, EventArgs.Empty);
                    // If the save dialog was cancelled, nothing was written, so the close is
                    // stopped; choosing No lets the window close without saving.
                    if (!isResultExported)
                    {
                        e.Cancel = true; // 保存せず終了を中止
                    }
                }
                else if (result == DialogResult.Cancel)
                {
                    e.Cancel = true;
                }
            }
        }

        // 成績フォーム
        public class ResultsForm : Form
        {
            private TextBox txtResults;

            /// <summary>
            /// Shows the report text read-only in a 46 pt font, with a File menu whose one item
            /// closes the window.
            /// </summary>
            public ResultsForm(string content)
            {
                Text = "成績ページ";
                WindowState = FormWindowState.Maximized;
                BackColor = Color.Black;
                ForeColor = Color.White;

                var menuStrip = MenuHelper.CreateMenuStrip();
                ToolStripMenuItem fileMenu = new("ファイル(&F)");
                fileMenu.DropDownItems.Add("閉じる(&X)", null, (s, e) => this.Close());

                fileMenu.DropDownOpening += (s, e) =>
                {
                    foreach (ToolStripItem i in fileMenu.DropDownItems)
                    {
                        i.Tag = i.Font;
                        i.Font = new Font(i.Font.FontFamily, 26f);
                    }
                };
                fileMenu.DropDownClosed += (s, e) =>
                {
                    foreach (ToolStripItem i in fileMenu.DropDownItems)
                    {
                        if (i.Tag is Font oldFont)
                            i.Font = oldFont;
                    }
                };
                menuStrip.Items.Add(fileMenu);
                MainMenuStrip = menuStrip;
                Controls.Add(menuStrip);

                txtResults = new TextBox()
                {
                    Multiline = true,
                    ReadOnly = true,
                    Dock = DockStyle.Fill,
                    ScrollBars = ScrollBars.Both,
                    BackColor = Color.Black,
                    ForeColor = Color.White,
                    Font = new Font("Meiryo", 46f)
                };
                txtResults.Text = content;
                // The caret at the start plus ScrollToCaret keep the view on the top of the
                // report.
                txtResults.SelectionStart = 0;
                txtResults.SelectionLength = 0;
                txtResults.ScrollToCaret();

                Controls.Add(txtResults);
                MainMenuStrip = menuStrip;
                // Bringing the filled text box to the front makes it dock last, so it takes only
                // the space left below the menu strip.
                txtResults.BringToFront();
            }
        }
    }
}
