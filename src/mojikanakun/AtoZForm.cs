/*
 * A typing drill window in which the user presses the letters A to Z in order while a stopwatch
 * runs. Space starts a run, and KeyDown compares each key with the expected letter. It advances on
 * a match and counts a miss against that letter otherwise. UpdateDisplay refreshes the timer,
 * accuracy and error labels and the optional finger guide. EndTest stores each finished run as a
 * newline-separated text block. The results page and the text export both re-parse those blocks to
 * compute averages, and closing the window offers to export any results not yet saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using mojikanakun.Properties;

namespace mojikanakun
{
    /// <summary>
    /// Main practice window; every drill, result and cumulative error count lives in the fields of
    /// one instance and is lost when it closes.
    /// </summary>
    public class AtoZForm : Form
    {
        /// <summary>
        /// Folder the save dialog opens in; loaded from the saved settings and updated after each
        /// successful export.
        /// </summary>
        private string lastFolder;
        private MenuStrip menuStrip;
        private Label lblGuide = null, lblLetter = null, lblStart = null,
                      lblTimer = null, lblAccuracy = null, lblError = null, lblErrorDetails = null;
        /// <summary>
        /// Measures the elapsed time of the current run; restarted in StartTest and stopped in
        /// EndTest.
        /// </summary>
        private Stopwatch stopwatch = new Stopwatch();
        /// <summary>
        /// Ticks every 100 ms to refresh the timer label; its Enabled flag doubles as the "run in
        /// progress" flag that every key and display method checks.
        /// </summary>
        private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Index into letters of the letter the user must press next; reaching letters.Count ends
        /// the run.
        /// </summary>
        private int currentIndex = 0;
        /// <summary>
        /// Misses in the current run, keyed by the letter that was expected (not the key pressed);
        /// cleared at each start.
        /// </summary>
        private Dictionary<char, int> errorCounts = new Dictionary<char, int>();
        /// <summary>
        /// Misses summed over all runs in this window; EndTest merges errorCounts into it, and the
        /// summaries read it.
        /// </summary>
        private Dictionary<char, int> totalErrorCounts = new Dictionary<char, int>();
        /// <summary>
        /// The 26 uppercase letters A to Z built from their character codes, in the order the drill
        /// asks for them.
        /// </summary>
        private List<char> letters = Enumerable.Range(65, 26).Select(i => (char)i).ToList();
        /// <summary>
        /// Whether the finger and row hint is shown and copied to the clipboard; toggled from the
        /// settings menu.
        /// </summary>
        private bool showGuide = false;
        /// <summary>
        /// One text block per finished run: timer line, accuracy line, "エラー N", then an optional
        /// per-letter miss line. The summaries parse these lines by position and prefix, so the
        /// format must stay in step with EndTest.
        /// </summary>
        private List<string> results = new List<string>();
        private int playCount = 0;
        /// <summary>
        /// Cleared by each finished run and set only by a completed export; FormClosing uses it to
        /// decide whether to ask about saving.
        /// </summary>
        private bool isResultExported = false;
        /// <summary>
        /// Finger and row hint for each letter, looked up by Key with FirstOrDefault, so the list
        /// order does not matter.
        /// </summary>
        private List<(char Key, string Finger, string Position)> baseKeySequence = new()
        {
            ('A', "左 小指", "ホーム"), ('B', "左 人差し指", "下"), ('C', "左 中指", "下"), ('D', "左 中指", "ホーム"), ('E', "左 中指", "上"),
            ('F', "左 人差し指", "ホーム"), ('G', "左 人差し指", "ホーム段"),
            ('H', "右 人差し指", "ホーム段"), ('I', "右 中指", "上"), ('J', "右 人差し指", "ホーム"), ('K', "右 中指", "ホーム"), ('L', "右 薬指", "ホーム"),
            ('M', "右 人差し指", "下"), ('N', "右 人差し指", "下"), ('O', "右 薬指", "上"), ('P', "右 小指", "上"),
            ('Q', "左 小指", "上"), ('R', "左 人差し指", "上"), ('S', "左 薬指", "ホーム"), ('T', "左 人差し指", "上"),
            ('U', "右 人差し指", "上"), ('V', "左 人差し指", "下"), ('W', "左 薬指", "上"), ('X', "左 薬指", "下"),
            ('Y', "右 人差し指", "上"), ('Z', "左 小指", "下")
        };

        public AtoZForm()
        {
            Text = "A to Zにトライ";
            BackColor = Color.Black;
            ForeColor = Color.White;
            WindowState = FormWindowState.Maximized;
            // KeyPreview lets the form's KeyDown see keystrokes before any focused child control,
            // which the drill handler relies on.
            KeyPreview = true;

            BuildMenu();
            BuildLayout();

            // A 100 ms interval gives the label a resolution of a tenth of a second, while the
            // text shows hundredths read from the stopwatch.
            timer.Interval = 100;
            timer.Tick += (s, e) => UpdateTimer();
            KeyDown += AtoZForm_KeyDown;
            Resize += (s, e) => ResizeFonts();

            // Fonts are sized only once the window is shown and has its maximized client size; the
            // start prompt is then placed on the clipboard, and any clipboard exception is
            // ignored.
            Shown += (s, e) =>
            {
                ResizeFonts();
                UpdateDisplay();
                try { Clipboard.SetText("スペースキーでスタート"); } catch { }
            };
            // Runs the unsaved-results check when the window is closing.
            FormClosing += AtoZForm_FormClosing;

            // Falls back to the Documents folder when the saved folder is empty or no longer
            // exists.
            lastFolder = Settings.Default.LastFolder;
            if (string.IsNullOrEmpty(lastFolder) || !System.IO.Directory.Exists(lastFolder))
                lastFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        /// <summary>
        /// Builds the File, Settings and Help menus. File and Settings enlarge their drop-down
        /// items to 26 pt while open and restore the previous font on close.
        /// </summary>
        private void BuildMenu()
        {
            menuStrip = MenuHelper.CreateMenuStrip();

            var fileMenu = new ToolStripMenuItem("ファイル(&F)");
            fileMenu.DropDownItems.Add("成績ページ(&R)", null, ShowResultsPage);
            fileMenu.DropDownItems.Add("成績保存(&U)", null, ExportResults);
            fileMenu.DropDownItems.Add("終了(&X)", null, (s, e) => Close());
            var settingsMenu = new ToolStripMenuItem("設定(&S)");
            settingsMenu.DropDownItems.Add("指ガイドあり(&G)", null, (s, e) => { showGuide = true; UpdateDisplay(); });
            settingsMenu.DropDownItems.Add("指ガイドなし(&N)", null, (s, e) => { showGuide = false; lblGuide.Text = ""; UpdateDisplay(); });

            menuStrip.Items.Add(fileMenu);

            // Each item's current font is kept in its Tag before being replaced, so DropDownClosed
            // can put it back.
            fileMenu.DropDownOpening += (s, e) =>
            {
                foreach (ToolStripItem item in fileMenu.DropDownItems)
                {
                    item.Tag = item.Font;
                    item.Font = new Font(item.Font.FontFamily, 26); // ポップアップのメニューフォントを大きく
                }
            };

            // Restores only items whose Tag holds a Font; this depends on DropDownOpening having
            // run first.
            fileMenu.DropDownClosed += (s, e) =>
            {
                foreach (ToolStripItem item in fileMenu.DropDownItems)
                {
                    if (item.Tag is Font originalFont)
                        item.Font = originalFont;
                }
            };
            menuStrip.Items.Add(settingsMenu);
            settingsMenu.DropDownOpening += (s, e) =>
            {
                foreach (ToolStripItem item in settingsMenu.DropDownItems)
                {
                    item.Tag = item.Font;
                    item.Font = new Font(item.Font.FontFamily, 26);
                }
            };

            settingsMenu.DropDownClosed += (s, e) =>
            {
                foreach (ToolStripItem item in settingsMenu.DropDownItems)
                {
                    if (item.Tag is Font originalFont)
                        item.Font = originalFont;
                }
            };
            MainMenuStrip = menuStrip;
            menuStrip.BackColor = Color.DarkBlue;
            menuStrip.ForeColor = Color.White;
            Controls.Add(menuStrip);

            // The Help item opens a separate, non-modal maximized window with a read-only text
            // box; Escape closes it.
            var helpMenu = new ToolStripMenuItem("ヘルプ(&H)", null, (s, e) =>
            {
                var helpForm = new Form
                {
                    Text = "ヘルプ",
                    WindowState = FormWindowState.Maximized,
                    StartPosition = FormStartPosition.CenterParent
                };

                var txtHelp = new TextBox
                {
                    Multiline = true,
                    Dock = DockStyle.Fill,
                    ScrollBars = ScrollBars.Vertical,
                    ReadOnly = true,
                    BackColor = Color.Black,
                    ForeColor = Color.White,
                    Font = new Font("Meiryo", 26)
                };
                KeyPreview = true;
                txtHelp.Text =
                "\r\n>>Escでヘルプ終了<<\r\n\r\nA to Zにトライ\r\n\r\n" +
                "Spaceキーでスタートします。\r\n" +
                "アルファベットがAから順番に表示されるので、そのキーを、ホームポジションを意識して打つ練習をします。\r\n" +
                "設定で指ガイドあり／なしを切り替えられます。\r\n" +
                "ファイル→成績ページで、成績を見られます。\r\n" +
                "ファイル→成績保存で、成績を任意の場所に保存できます。ファイル名の変更も可能です。\r\n" +
                "\r\n>>Escでヘルプ終了<<\r\n                ";

                // Collapsing the selection to the start keeps the whole text from showing as
                // selected when the box gets focus.
                txtHelp.SelectionStart = 0;
                txtHelp.SelectionLength = 0;

                helpForm.Controls.Add(txtHelp);

                helpForm.KeyDown += (s2, e2) =>
                {
                    if (e2.KeyCode == Keys.Escape)
                    {
                        helpForm.Close();
                    }
                };

                // The text box fills the window and usually has focus, so Escape is caught here
                // too; Handled stops further processing of the key.
                txtHelp.KeyDown += (s2, e2) =>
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
        }


        /// <summary>
        /// Splits the window into two equal columns: on the left, the letter, the guide and the
        /// start prompt stacked in rows; on the right, a top-down panel of timer, accuracy, error
        /// count and per-letter misses.
        /// </summary>
        private void BuildLayout()
        {
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            Controls.Add(layout);
            var leftLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3
            };
            // Row heights are percentage styles, so each row gets its share of the panel height in
            // proportion to these values.
            leftLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 60));//Letter表示ラベル
            leftLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));//Guide表示ラベル
            leftLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 20));//Start表示ラベル
            layout.Controls.Add(leftLayout, 0, 0);
            var rightPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(20, 80, 20, 20),
                BackColor = Color.MidnightBlue
            };
            layout.Controls.Add(rightPanel, 1, 0);
            lblGuide = new Label
            {
                ForeColor = Color.White,
                BackColor = Color.MidnightBlue,
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(0, 10, 0, 0)
            };
            lblLetter = new Label
            {
                ForeColor = Color.Yellow,
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            };
            lblStart = new Label
            {
                ForeColor = Color.LightYellow,
                BackColor = Color.MidnightBlue,
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.BottomLeft,
                Padding = new Padding(20, 0, 0, 0),
                Text = "START: Space"
            };
            leftLayout.Controls.Add(lblLetter, 0, 0);
            leftLayout.Controls.Add(lblGuide, 0, 1);
            leftLayout.Controls.Add(lblStart, 0, 2);

            // These right-panel labels are AutoSize, so they grow with the fonts that ResizeFonts
            // assigns.
            lblTimer = new Label { ForeColor = Color.White, AutoSize = true, Text = "00分00秒00" };
            lblAccuracy = new Label { ForeColor = Color.White, AutoSize = true, Text = "正確率 100%" };
            lblError = new Label { ForeColor = Color.White, AutoSize = true, Text = "エラー 0" };
            lblErrorDetails = new Label { ForeColor = Color.White, AutoSize = true, Text = "" };
            rightPanel.Controls.Add(lblTimer);
            rightPanel.Controls.Add(lblAccuracy);
            rightPanel.Controls.Add(lblError);
            rightPanel.Controls.Add(lblErrorDetails);

        }

        /// <summary>
        /// Scales all fonts with the client height. For example, a height of 1000 gives a 180 pt
        /// letter, 50 pt for the other labels and a 100 px top pad on the guide.
        /// </summary>
        private void ResizeFonts()
        {
            // A zero height, for example while minimized, would give zero-sized fonts, so resizing
            // is skipped.
            if (ClientSize.Height <= 0) return;

            // The Math.Max floors keep text readable in small windows: 24 pt for the letter and 10
            // pt for the rest.
            float letterSize = Math.Max(24, ClientSize.Height * 0.18f);
            float guideSize = Math.Max(10, ClientSize.Height * 0.05f);

            lblLetter.Font = new Font("Meiryo", letterSize, FontStyle.Regular);
            lblGuide.Font = new Font("Meiryo", guideSize, FontStyle.Regular);
            lblStart.Font = new Font("Meiryo", guideSize, FontStyle.Regular);
            lblTimer.Font = new Font("Meiryo", guideSize, FontStyle.Regular);
            lblAccuracy.Font = new Font("Meiryo", guideSize, FontStyle.Regular);
            lblError.Font = new Font("Meiryo", guideSize, FontStyle.Regular);
            lblErrorDetails.Font = new Font("Meiryo", guideSize, FontStyle.Regular);
            int topPad = (int)(ClientSize.Height * 0.1);
            lblGuide.Padding = new Padding(0, topPad, 0, 0);
        }

        /// <summary>
        /// Handles each key: Space starts a run only while none is running. During a run, any key
        /// other than Shift, Ctrl or Alt is judged against the expected letter, including Space and
        /// digits.
        /// </summary>
        private void AtoZForm_KeyDown(object sender, KeyEventArgs e)
        {
            // Handled keeps the starting Space from being passed on as a keystroke.
            if (e.KeyCode == Keys.Space && !timer.Enabled)
            {
                StartTest();
                e.Handled = true;
                return;
            }

            // Outside a run, all keys other than the starting Space are ignored.
            if (!timer.Enabled) return;
            // Modifier keys pressed alone are skipped so that holding Shift does not count as a
            // miss.
            if (e.KeyCode == Keys.ShiftKey || e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.Menu) return;

            char expected = letters[currentIndex];
            // KeyValue for a letter key is the uppercase character code, so 'a' and Shift+'a' both
            // match 'A'; other keys give codes that never match.
            char pressed = char.ToUpper((char)e.KeyValue);

            if (pressed == expected)
            {
                currentIndex++;
                if (currentIndex >= letters.Count)
                {
                    EndTest();
                    return;
                }
            }
            else
            {
                // A miss is counted against the expected letter and does not advance the index, so
                // the same letter must be pressed again.
                if (errorCounts.ContainsKey(expected)) errorCounts[expected]++;
                else errorCounts[expected] = 1;
            }

            // The display refresh comes before the clipboard write so that the letter label and
            // the clipboard show the same new letter.
            UpdateDisplay();
            ReadCurrentLetter();
        }

        /// <summary>
        /// Resets the counters and labels for a new run, then starts the stopwatch and timer before
        /// showing the first letter. ShowGuide checks timer.Enabled, so this order is needed.
        /// </summary>
        private void StartTest()
        {
            currentIndex = 0;
            errorCounts.Clear();
            lblTimer.Text = "00分00秒00";
            lblAccuracy.Text = "正確率 100%";
            lblError.Text = "エラー 0";
            lblErrorDetails.Text = "";
            // Restart zeroes and starts the stopwatch in one call, so the time from a previous run
            // does not carry over.
            stopwatch.Restart();
            timer.Start();
            lblStart.Text = "";
            lblLetter.Text = letters[currentIndex].ToString();
            // The guide is shown before the letter is copied, but its clipboard write is delayed
            // 500 ms, so the letter goes to the clipboard first and the guide then replaces it.
            if (showGuide) ShowGuide(currentIndex);
            ReadCurrentLetter();
        }

        /// <summary>
        /// Shows the finger and row for the letter at index and copies it to the clipboard after a
        /// 500 ms one-shot timer. It clears the guide when no run is active or the index is past
        /// the end.
        /// </summary>
        private void ShowGuide(int index)
        {
            if (!timer.Enabled || index >= letters.Count)
            {
                lblGuide.Text = "";
                return;
            }

            // If no tuple matches, FirstOrDefault returns a default tuple whose Key is the null
            // character, and the check below detects that.
            var key = baseKeySequence.FirstOrDefault(x => x.Key == letters[index]);
            if (key.Key != '\0')
            {
                lblGuide.Text = $"{key.Finger}\n{key.Position}";
                // Each call creates its own timer, which stops and disposes itself after its first
                // tick.
                var delay = new System.Windows.Forms.Timer { Interval = 500 };
                delay.Tick += (s, e) =>
                {
                    try { Clipboard.SetText(lblGuide.Text); } catch { }
                    delay.Stop(); delay.Dispose();
                };
                delay.Start();
            }
        }

        /// <summary>
        /// Stops timing, records the run as a result block and as clipboard text, and adds this
        /// run's misses to the cumulative totals.
        /// </summary>
        private void EndTest()
        {
            stopwatch.Stop();
            timer.Stop();
            // One last refresh makes the label show the exact stopped time, which is then copied
            // into the result.
            UpdateTimer();
            lblStart.Text = "START: Space";
            lblLetter.Text = "";
            lblGuide.Text = "";
            playCount++;

            // Per-letter misses look like "A2 K1", in the order the letters were first missed; the
            // string is empty when there were no misses.
            string errorStr = string.Join(" ", errorCounts.Select(kv => $"{kv.Key}{kv.Value}"));
            string result = $"{lblTimer.Text}\n{lblAccuracy.Text}\nエラー {errorCounts.Values.Sum()}";
            if (!string.IsNullOrEmpty(errorStr))
                result += "\n" + errorStr;
            results.Add(result);
            // A new result makes the earlier export out of date, so the closing prompt will ask
            // again.
            isResultExported = false;
            // The clipboard version joins the same fields with the Japanese comma and ends with
            // the start prompt.
            string clip = $"{lblTimer.Text}、{lblAccuracy.Text}、エラー {errorCounts.Values.Sum()}";
            if (!string.IsNullOrEmpty(errorStr))
                clip += "、" + errorStr;
            clip += "、スペースキーでスタート";
            try { Clipboard.SetText(clip); } catch { }

            lblGuide.Text = "";
            UpdateDisplay();

            // The merge happens after the result is built; errorCounts is cleared only at the next
            // StartTest.
            foreach (var kv in errorCounts)
            {
                if (totalErrorCounts.ContainsKey(kv.Key))
                    totalErrorCounts[kv.Key] += kv.Value;
                else
                    totalErrorCounts[kv.Key] = kv.Value;
            }
        }

        /// <summary>
        /// Shows elapsed time as minutes, seconds and hundredths. Hours are not shown, and the
        /// summaries parse this fixed layout.
        /// </summary>
        private void UpdateTimer()
        {
            var ts = stopwatch.Elapsed;
            // Hundredths come from whole milliseconds divided by 10; for example, 1 min 5.437 s
            // shows as "01分05秒43".
            lblTimer.Text = $"{ts.Minutes:D2}分{ts.Seconds:D2}秒{ts.Milliseconds / 10:D2}";
        }

        /// <summary>
        /// Recomputes every label from currentIndex and errorCounts, so it can be called after any
        /// change in state.
        /// </summary>
        private void UpdateDisplay()
        {
            if (timer.Enabled && currentIndex < letters.Count)
                lblLetter.Text = letters[currentIndex].ToString();

            lblError.Text = $"エラー {errorCounts.Values.Sum()}";

            // Accuracy is 26 correct presses over all presses. For example, 4 misses gives 26 / 30
            // = 86.7%. The total is never zero, because letters always has 26 entries.
            int total = letters.Count + errorCounts.Values.Sum();
            double accuracy = (total == 0) ? 100.0 : (100.0 * letters.Count / total);
            lblAccuracy.Text = $"正確率 {accuracy:0.0}%";

            lblErrorDetails.Text = string.Join("  ", errorCounts.Select(kv => $"{kv.Key}{kv.Value}"));

            // During a run with the guide on, this replaces the guide text and schedules the
            // delayed clipboard copy for the current letter.
            if (showGuide && timer.Enabled && currentIndex < letters.Count)
                ReadGuide();
        }

        /// <summary>
        /// Copies the current letter to the clipboard; clipboard exceptions, for example when
        /// another process holds it, are ignored.
        /// </summary>
        private void ReadCurrentLetter()
        {
            if (currentIndex < letters.Count)
            {
                try { Clipboard.SetText(letters[currentIndex].ToString()); } catch { }
            }
        }

        /// <summary>
        /// Does the same as ShowGuide for currentIndex, without the run check; UpdateDisplay checks
        /// the run state before calling it.
        /// </summary>
        private void ReadGuide()
        {
            if (currentIndex >= letters.Count) return;
            char current = letters[currentIndex];
            var key = baseKeySequence.FirstOrDefault(x => x.Key == current);
            if (key.Key != '\0')
            {
                lblGuide.Text = $"{key.Finger}\n{key.Position}";
                var delay = new System.Windows.Forms.Timer { Interval = 500 };
                delay.Tick += (s, e) =>
                {
                    try { Clipboard.SetText(lblGuide.Text); } catch { }
                    delay.Stop(); delay.Dispose();
                };
                delay.Start();
            }
        }

        /// <summary>
        /// Builds a dated report of every run plus averages and cumulative misses, and shows it in
        /// a modal ResultsForm.
        /// </summary>
        private void ShowResultsPage(object? sender, EventArgs e)
        {
            if (results.Count == 0)
            {
                MessageBox.Show("表示する成績がありません。");
                return;
            }
            var sb = new StringBuilder();
            // The report is dated when it is built, not when each run took place.
            sb.AppendLine(DateTime.Now.ToString("yyyy年M月d日"));
            sb.AppendLine();

            for (int i = 0; i < results.Count; i++)
            {
                sb.AppendLine($"{i + 1}回目");
                using (var reader = new StringReader(results[i]))
                {
                    string? line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        sb.AppendLine(line);
                    }
                }
                sb.AppendLine();
            }

            // 集計
            if (results.Count > 0)
            {
                // 平均時間
                var totalTime = TimeSpan.Zero;
                // The first line of each result is the timer text "mm分ss秒cc". Its digits sit at
                // offsets 0, 3 and 6; for example, "00分40秒50" gives 0 min, 40 s, 500 ms.
                foreach (var r in results)
                {
                    using (var reader = new StringReader(r))
                    {
                        string? timeLine = reader.ReadLine();
                        if (!string.IsNullOrEmpty(timeLine))
                        {
                            // timeLineはstringであることが保証されている
                            int min = int.Parse(timeLine!.Substring(0, 2));
                            int sec = int.Parse(timeLine.Substring(3, 2));
                            int ms = int.Parse(timeLine.Substring(6, 2));
                            totalTime += new TimeSpan(0, 0, min, sec, ms * 10);
                        }
                    }
                }
                // Averages in milliseconds. For example, 30.00 s and 40.50 s give 70,500 / 2 =
                // 35,250 ms, shown as "00分35秒25".
                var avgTime = TimeSpan.FromMilliseconds(totalTime.TotalMilliseconds / results.Count);

                // 平均正確率
                double accuracySum = 0;
                foreach (var r in results)
                {
                    // The accuracy line is found by its prefix; removing the prefix and "%" leaves
                    // a number such as "86.7" for TryParse.
                    var accLine = r.Split('\n').FirstOrDefault(l => l.StartsWith("正確率"));
                    if (!string.IsNullOrEmpty(accLine))
                    {
                        string valueStr = accLine!.Replace("正確率", "").Replace("%", "").Trim();
                        if (double.TryParse(valueStr, out double val))
                            accuracySum += val;
                    }
                }
                // A result whose accuracy does not parse adds nothing but still counts in the
                // divisor.
                double avgAccuracy = accuracySum / results.Count;

                // 累計ミス数
                int totalErrors = totalErrorCounts.Values.Sum();

                sb.AppendLine("【累計】");
                sb.AppendLine($"平均時間　{avgTime.Minutes:D2}分{avgTime.Seconds:D2}秒{avgTime.Milliseconds / 10:D2}");
                sb.AppendLine($"平均正確率　{avgAccuracy:0.0}%");
                sb.AppendLine($"エラー合計　{totalErrors}");
                // Cumulative misses are sorted by letter here, unlike the per-run lines, which
                // keep first-miss order.
                if (totalErrorCounts.Count > 0)
                {
                    string errorDetails = string.Join(" ", totalErrorCounts.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}{kv.Value}"));
                    sb.AppendLine($"ミス　{errorDetails}");
                }
            }

            // ShowDialog blocks until the report is closed; the using disposes the form
            // afterwards.
            using var resultsForm = new ResultsForm(sb.ToString());
            resultsForm.ShowDialog();
        }

        /// <summary>
        /// Writes the same report as the results page to a UTF-8 text file chosen by the user,
        /// overwriting it if it exists. The export flag is set only when the dialog returns OK.
        /// </summary>
        private void ExportResults(object? sender, EventArgs e)
        {
            if (results.Count == 0)
            {
                MessageBox.Show("保存する成績がありません。");
                return;
            }
            using (SaveFileDialog sfd = new SaveFileDialog
            {
                FileName = "AtoZ成績.txt",
                Filter = "テキストファイル (*.txt)|*.txt",
                Title = "成績を保存",
                InitialDirectory = lastFolder
            })
            {
                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    // The chosen folder is saved to the settings before the file is written, so it
                    // is kept even if writing fails.
                    lastFolder = System.IO.Path.GetDirectoryName(sfd.FileName) ?? lastFolder;
                    Settings.Default.LastFolder = lastFolder;
                    Settings.Default.Save();

                    // Each stored result is written as-is; WriteLine then ends its last line.
                    using (var sw = new System.IO.StreamWriter(sfd.FileName, false, System.Text.Encoding.UTF8))
                    {
                        sw.WriteLine(DateTime.Now.ToString("yyyy年M月d日"));
                        sw.WriteLine();
                        for (int i = 0; i < results.Count; i++)
                        {
                            sw.WriteLine($"{i + 1}回目");
                            sw.WriteLine(results[i]);
                            sw.WriteLine();
                        }
                        // 集計
                        if (results.Count > 0)
                        {
                            // 平均時間
                            var totalTime = TimeSpan.Zero;
                            foreach (var r in results)
                            {
                                using (var reader = new StringReader(r))
                                {
                                    string? timeLine = reader.ReadLine();
                                    if (!string.IsNullOrEmpty(timeLine))
                                    {
                                        int min = int.Parse(timeLine!.Substring(0, 2));
                                        int sec = int.Parse(timeLine.Substring(3, 2));
                                        int ms = int.Parse(timeLine.Substring(6, 2));
                                        totalTime += new TimeSpan(0, 0, min, sec, ms * 10);
                                    }
                                }
                            }
                            var avgTime = TimeSpan.FromMilliseconds(totalTime.TotalMilliseconds / results.Count);

                            // 平均正確率
                            double accuracySum = 0;
                            foreach (var r in results)
                            {
                                var accLine = r.Split('\n').FirstOrDefault(l => l.StartsWith("正確率"));
                                if (!string.IsNullOrEmpty(accLine))
                                {
                                    string valueStr = accLine!.Replace("正確率", "").Replace("%", "").Trim();
                                    if (double.TryParse(valueStr, out double val))
                                        accuracySum += val;
                                }
                            }
                            double avgAccuracy = accuracySum / results.Count;

                            // 累計ミス数
                            int totalErrors = totalErrorCounts.Values.Sum();

                            sw.WriteLine("【累計】");
                            sw.WriteLine($"平均時間　{avgTime.Minutes:D2}分{avgTime.Seconds:D2}秒{avgTime.Milliseconds / 10:D2}");
                            sw.WriteLine($"平均正確率　{avgAccuracy:0.0}%");
                            sw.WriteLine($"エラー合計　{totalErrors}");
                            if (totalErrorCounts.Count > 0)
                            {
                                string errorDetails = string.Join(" ", totalErrorCounts.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}{kv.Value}"));
                                sw.WriteLine("ミス　" + errorDetails);
                            }
                        }
                    }
                    // Reached only after the writer is closed without an exception; a cancelled
                    // dialog leaves the flag false.
                    isResultExported = true;
                }
            }
        }


        /// <summary>
        /// If there are unsaved results, asks whether to save. Yes runs the export and keeps the
        /// window open if it was cancelled; Cancel keeps the window open; No closes without saving.
        /// </summary>
        private void AtoZForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            if (!isResultExported && results.Count > 0)
            {
                var answer = MessageBox.Show(
                    "成績を保存していません。\n保存しますか？",
                    "確認",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Warning
                );

                if (answer == DialogResult.Yes)
                {
                    ExportResults(null, EventArgs.Empty);
                    // The export dialog may be cancelled, so the flag is checked again rather than
                    // assuming the save happened.
                    if (!isResultExported)
                    {
                        e.Cancel = true;
                    }
                }
                else if (answer == DialogResult.Cancel)
                {
                    e.Cancel = true;
                }
            }
        }
        /// <summary>
        /// Read-only maximized viewer for the report text, with a File menu whose only item closes
        /// it.
        /// </summary>
        public class ResultsForm : Form
        {
            private TextBox txtResults;
            public ResultsForm(string content)
            {
                Text = "成績ページ";
                WindowState = FormWindowState.Maximized;
                BackColor = Color.Black;
                ForeColor = Color.White;
                var menuStrip = MenuHelper.CreateMenuStrip();
                var fileMenu = new ToolStripMenuItem("ファイル(&F)");
                fileMenu.DropDownItems.Add("閉じる(&X)", null, (s, e) => Close());
                // Same enlarge-on-open, restore-on-close handling of the menu font as the main
                // window, using the item's Tag.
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
                        if (item.Tag is Font originalFont)
                            item.Font = originalFont;
                    }
                };
                menuStrip.Items.Add(fileMenu);
                MainMenuStrip = menuStrip;
                Controls.Add(menuStrip);
                // The large fixed 46 pt font and both scroll bars let long report lines be
                // scrolled rather than wrapped.
                txtResults = new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    Dock = DockStyle.Fill,
                    ScrollBars = ScrollBars.Both,
                    BackColor = Color.Black,
                    ForeColor = Color.White,
                    Font = new Font("Meiryo", 46)
                };

                txtResults.Text = content;
                // A zero-length selection at the start followed by ScrollToCaret opens the report
                // at its top.
                txtResults.SelectionStart = 0;
                txtResults.SelectionLength = 0;
                txtResults.ScrollToCaret();

                Controls.Add(txtResults);
                MainMenuStrip = menuStrip;
                // Docked controls are laid out from the back of the z-order forward, so bringing
                // the filled text box to the front makes it take the space left below the menu
                // strip.
                txtResults.BringToFront();
            }

        }

    }
}
