/*
 * Runs a typing drill in which the 26 letters A to Z appear one at a time in random order and the
 * user types each one, while a stopwatch, an error count and an accuracy figure update on screen.
 * Space starts a run through StartTest. After that, every key goes through AtoZRForm_KeyDown,
 * which advances currentIndex on a hit or counts a miss against the shown letter, and EndTest
 * freezes the time once the last letter is typed. Each finished run is stored as a text block in
 * results, and ShowResultsPage and ExportResults parse those blocks by line order to compute
 * averages, while totalErrorCounts adds up per-letter misses across runs. The start prompt, the
 * current letter, the finger guide and the run summary are also copied to the clipboard, and
 * closing the form offers to save results that have not been exported.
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
    public class AtoZRForm : Form
    {
        #region Fields
        private Label lblGuide = null!;
        private Label lblLetter = null!;
        private Label lblStart = null!;
        private Label lblTimer = null!;
        private Label lblAccuracy = null!;
        private Label lblError = null!;
        private Label lblErrorDetails = null!;
        /// <summary>
        /// Measures the actual run time; the label is only refreshed from it by the timer tick and
        /// by EndTest.
        /// </summary>
        private Stopwatch stopwatch = new Stopwatch();
        /// <summary>
        /// Besides refreshing the clock label, Enabled doubles as the "run in progress" flag that
        /// the key handler, ShowGuide and UpdateDisplay all check.
        /// </summary>
        private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Position of the letter being asked for in letters; it reaches letters.Count only when
        /// the last letter has been typed, which is when EndTest runs.
        /// </summary>
        private int currentIndex = 0;
        /// <summary>
        /// Misses in the current run, keyed by the letter that was shown, not the key actually
        /// pressed; cleared by StartTest.
        /// </summary>
        private Dictionary<char, int> errorCounts = new Dictionary<char, int>();
        /// <summary>
        /// Misses summed over every finished run in this session; EndTest merges errorCounts into
        /// it, and the results page and export use it for the cumulative section.
        /// </summary>
        private Dictionary<char, int> totalErrorCounts = new Dictionary<char, int>();
        /// <summary>
        /// Character codes 65 to 90 give 'A' through 'Z'; StartTest reorders this list at the start
        /// of every run, so it always holds each letter exactly once.
        /// </summary>
        private List<char> letters = Enumerable.Range(65, 26).Select(i => (char)i).ToList();
        private bool showGuide = false;
        /// <summary>
        /// One block per finished run, with lines separated by "\n" in a fixed order: time,
        /// accuracy, error total, then an optional per-letter line. The averaging code reads the
        /// time from the first line.
        /// </summary>
        private List<string> results = new List<string>();
        private int playCount = 0;
        /// <summary>
        /// Starting folder for the save dialog; it is persisted in the application settings after
        /// each successful save.
        /// </summary>
        private string lastFolder;
        /// <summary>
        /// Reset to false whenever a new run is added and set to true after a save, so the closing
        /// prompt appears only when there are unsaved runs.
        /// </summary>
        private bool isResultExported = false;
        private MenuStrip menuStrip;
        #endregion

        /// <summary>
        /// Finger and keyboard row for each letter, shown as the guide. Lookups use FirstOrDefault,
        /// so a letter missing from this list yields a default tuple whose key is '\0', and the
        /// guide is then left unchanged.
        /// </summary>
        private List<(char key, string finger, string row)> baseKeySequence = new()
        {
            ('A', "左 小指", "ホーム"),
            ('B', "左 人差し指", "下"),
            ('C', "左 中指", "下"),
            ('D', "左 中指", "ホーム"),
            ('E', "左 中指", "上"),
            ('F', "左 人差し指", "ホーム"),
            ('G', "左 人差し指", "ホーム段"),
            ('H', "右 人差し指", "ホーム段"),
            ('I', "右 中指", "上"),
            ('J', "右 人差し指", "ホーム"),
            ('K', "右 中指", "ホーム"),
            ('L', "右 薬指", "ホーム"),
            ('M', "右 人差し指", "下"),
            ('N', "右 人差し指", "下"),
            ('O', "右 薬指", "上"),
            ('P', "右 小指", "上"),
            ('Q', "左 小指", "上"),
            ('R', "左 人差し指", "上"),
            ('S', "左 薬指", "ホーム"),
            ('T', "左 人差し指", "上"),
            ('U', "右 人差し指", "上"),
            ('V', "左 人差し指", "下"),
            ('W', "左 薬指", "上"),
            ('X', "左 薬指", "下"),
            ('Y', "右 人差し指", "上"),
            ('Z', "左 小指", "下")
        };


        public AtoZRForm()
        {
            Text = "A to Z タイムトライアル";
            BackColor = Color.Black;
            ForeColor = Color.White;
            WindowState = FormWindowState.Maximized;
            // Lets the form see key presses before any child control, so letters are caught
            // wherever the focus is.
            KeyPreview = true;

            BuildMenu();
            BuildLayout();

            // Refreshes the clock label ten times a second; the hundredths digits come from the
            // stopwatch, not from this tick.
            timer.Interval = 100;
            timer.Tick += (s, e) => UpdateTimer();

            KeyDown += AtoZRForm_KeyDown;
            Resize += (s, e) => ResizeFonts();
            // Fonts are sized here, once the maximized window has its real client height, because
            // the height in the constructor is not yet final.
            Shown += (s, e) =>
            {
                ResizeFonts();
                UpdateDisplay();
                try
                {
                    // Clipboard access can throw when another process holds the clipboard, so
                    // failures are ignored rather than stopping startup.
                    Clipboard.SetText("スペースキーでスタート");
                }
                catch { }
            };
            FormClosing += AtoZRForm_FormClosing;

            // Falls back to the Documents folder when no folder was saved or the saved one no
            // longer exists, so the save dialog always opens somewhere valid.
            lastFolder = Properties.Settings.Default.LastFolder;
            if (string.IsNullOrEmpty(lastFolder) || !Directory.Exists(lastFolder))
            {
                lastFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }
        }

        /// <summary>
        /// Builds the File, Settings and Help menus. Each drop-down temporarily enlarges its items
        /// to 26 pt while it is open.
        /// </summary>
        private void BuildMenu()
        {
            menuStrip = MenuHelper.CreateMenuStrip();

            var fileMenu = new ToolStripMenuItem("ファイル(&F)");
            fileMenu.DropDownItems.Add("成績ページ(&R)", null, ShowResultsPage);
            fileMenu.DropDownItems.Add("成績保存(&U)", null, ExportResults);
            fileMenu.DropDownItems.Add("終了(&X)", null, (s, e) => Close());

            var settingsMenu = new ToolStripMenuItem("設定(&S)");
            // Turning the guide on takes effect at the next UpdateDisplay; during a run, that call
            // shows and copies the guide for the current letter immediately.
            settingsMenu.DropDownItems.Add("指ガイドあり(&G)", null, (s, e) => { showGuide = true; UpdateDisplay(); });
            settingsMenu.DropDownItems.Add("指ガイドなし(&N)", null, (s, e) =>
            {
                showGuide = false;
                lblGuide.Text = "";
                UpdateDisplay();
            });

            menuStrip.Items.Add(fileMenu);
            // ドロップダウンが開かれたとき：子アイテムの元Fontを保存して置換
            fileMenu.DropDownOpening += (s, e) =>
            {
                // The original font is stashed in Tag on every opening, so Tag must not be used
                // for anything else on these items.
                foreach (ToolStripItem it in fileMenu.DropDownItems)
                {
                    it.Tag = it.Font; // 元のFontをTagに保存
                    it.Font = new Font(it.Font.FontFamily, 26f); // サイズ26に置換
                }
            };

            // ドロップダウンが閉じられたとき：子アイテムのFontをTagから戻す
            fileMenu.DropDownClosed += (s, e) =>
            {
                foreach (ToolStripItem it in fileMenu.DropDownItems)
                {
                    // Only restores items whose Tag holds a Font, so an item never opened keeps
                    // its current font.
                    if (it.Tag is Font orig) it.Font = orig;
                }
            };
            menuStrip.Items.Add(settingsMenu);

            settingsMenu.DropDownOpening += (s, e) =>
            {
                foreach (ToolStripItem it in settingsMenu.DropDownItems)
                {
                    it.Tag = it.Font;
                    it.Font = new Font(it.Font.FontFamily, 26f);
                }
            };

            settingsMenu.DropDownClosed += (s, e) =>
            {
                foreach (ToolStripItem it in settingsMenu.DropDownItems)
                {
                    if (it.Tag is Font orig) it.Font = orig;
                }
            };
            MainMenuStrip = menuStrip;
            // MenuStripにも色を適用しておくと親メニューもダーク表示
            menuStrip.BackColor = Color.DarkBlue;
            menuStrip.ForeColor = Color.White;
            Controls.Add(menuStrip);

            // Opens a separate, non-modal help window with a read-only text box; it can be closed
            // with Escape or the window's close button.
            var helpItem = new ToolStripMenuItem("ヘルプ(&H)", null, (s, e) => {
                var helpForm = new Form();
                helpForm.Text = "ヘルプ";
                helpForm.WindowState = FormWindowState.Maximized;
                helpForm.StartPosition = FormStartPosition.CenterParent;

                var txt = new TextBox();
                txt.Multiline = true;
                txt.Dock = DockStyle.Fill;
                txt.ScrollBars = ScrollBars.Vertical;
                txt.ReadOnly = true;
                txt.BackColor = Color.Black;
                txt.ForeColor = Color.White;
                txt.Font = new Font("Meiryo", 26f);
                this.KeyPreview = true;
                txt.Text = @"
>>Escでヘルプ終了<<

A to Z タイムトライ
Spaceキーでスタートします。
アルファベットがランダムに表示されるので、そのキーを、ホームポジションを意識して打つ練習をします。
設定で指ガイドあり／なしを切り替えられます。
ファイル→成績ページで、成績を見られます。
ファイル→成績保存で、成績を任意の場所に保存できます。ファイル名の変更も可能です。

>>Escでヘルプ終了<<
                ";
                // Clearing the selection keeps the whole text from being shown highlighted when
                // the box first gets focus.
                txt.SelectionStart = 0;
                txt.SelectionLength = 0;
                helpForm.Controls.Add(txt);

                // escでウインドウを閉じる
                helpForm.KeyDown += (ss, ee) =>
                {
                    if (ee.KeyCode == Keys.Escape)
                    {
                        helpForm.Close();
                    }
                };

                // さらにテキストボックス側にもEscで閉じる処理を追加
                txt.KeyDown += (ss, ee) =>
                {
                    // The text box has focus inside the help window, so this handler is the one
                    // that reliably sees Escape; Handled stops further processing of the key.
                    if (ee.KeyCode == Keys.Escape)
                    {
                        helpForm.Close();
                        ee.Handled = true;
                    }
                };

                helpForm.Show();
            });

            menuStrip.Items.Add(helpItem);
        }

        /// <summary>
        /// Splits the window into a left half for the letter, guide and start prompt, and a right
        /// half that stacks the time, accuracy, error count and per-letter errors.
        /// </summary>
        private void BuildLayout()
        {
            // 全体を2列のTableLayoutで作る（左=表示エリア、右=成績エリア）
            TableLayoutPanel mainTable = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1
            };
            mainTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            mainTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            Controls.Add(mainTable);

            // 左カラム：3行 (中央にランダム文字を置く)
            TableLayoutPanel leftTable = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3
            };
            // Percent rows are shared out in proportion to their total of 130, so these rows get
            // about 46%, 38% and 15% of the height.
            leftTable.RowStyles.Add(new RowStyle(SizeType.Percent, 60)); // Letter
            leftTable.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); // Guide
            leftTable.RowStyles.Add(new RowStyle(SizeType.Percent, 20)); // Start
            mainTable.Controls.Add(leftTable, 0, 0);

            // 右カラム：FlowLayoutPanel（縦）で成績を上詰めにして左寄せ配置する
            FlowLayoutPanel rightFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(20, 80, 20, 20), // 上に80pxのマージン
                BackColor = Color.MidnightBlue
            };

            mainTable.Controls.Add(rightFlow, 1, 0);
            // 左側ラベル
            lblGuide = new Label { ForeColor = Color.White, BackColor = Color.MidnightBlue, AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Margin = new Padding(0, 10, 0, 0) };
            lblLetter = new Label { ForeColor = Color.Yellow, AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
            lblStart = new Label { ForeColor = Color.LightGreen, BackColor = Color.MidnightBlue, AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopLeft, Padding = new Padding(20, 0, 0, 0), Text = "START: Space" };
            leftTable.Controls.Add(lblLetter, 0, 0);            
            leftTable.Controls.Add(lblGuide, 0, 1);
            leftTable.Controls.Add(lblStart, 0, 2);

            // 右側ラベル（一時計、二正確率、三エラー、四エラー詳細の順で追加）
            lblTimer = new Label { ForeColor = Color.White, AutoSize = true, Text = "00分00秒00" };
            lblAccuracy = new Label { ForeColor = Color.White, AutoSize = true, Text = "正確率 100%" };
            lblError = new Label { ForeColor = Color.White, AutoSize = true, Text = "エラー 0" };
            lblErrorDetails = new Label { ForeColor = Color.White, AutoSize = true, Text = "" };

            // Controls are added in this order so the top-down flow shows time, accuracy, error
            // total and error details from top to bottom.
            rightFlow.Controls.Add(lblTimer);
            rightFlow.Controls.Add(lblAccuracy);
            rightFlow.Controls.Add(lblError);
            rightFlow.Controls.Add(lblErrorDetails);
        }

        /// <summary>
        /// Scales every label font with the window height and sets a top gap above the guide. For
        /// example, a 1000-pixel client height gives 180 pt letters, 50 pt text and a 100-pixel
        /// gap.
        /// </summary>
        private void ResizeFonts()
        {
            // A minimized window reports zero height, and a zero font size would make the Font
            // constructor throw.
            if (ClientSize.Height <= 0) return;
            // The minimums apply on short windows: at a height of 100, 0.18 × 100 = 18 is raised
            // to 24, and 0.05 × 100 = 5 is raised to 10.
            float bigSize = Math.Max(24, ClientSize.Height * 0.18f);
            float smallSize = Math.Max(10, ClientSize.Height * 0.05f);

            lblLetter.Font = new Font("Meiryo", bigSize, FontStyle.Regular);
            lblGuide.Font = new Font("Meiryo", smallSize, FontStyle.Regular);
            lblStart.Font = new Font("Meiryo", smallSize, FontStyle.Regular);
            lblTimer.Font = new Font("Meiryo", smallSize, FontStyle.Regular);
            lblAccuracy.Font = new Font("Meiryo", smallSize, FontStyle.Regular);
            lblError.Font = new Font("Meiryo", smallSize, FontStyle.Regular);
            lblErrorDetails.Font = new Font("Meiryo", smallSize, FontStyle.Regular);

            // 指ガイドの上に余白を空ける
            int spacerHeight = (int)(ClientSize.Height * 0.1);
            lblGuide.Padding = new Padding(0, spacerHeight, 0, 0);
        }

        /// <summary>
        /// Handles every key press. Space starts a run only when none is active; during a run, each
        /// key other than Shift, Ctrl or Alt is judged against the current letter.
        /// </summary>
        private void AtoZRForm_KeyDown(object sender, KeyEventArgs e)
        {
            // Once a run is active, Space is no longer a start key; it is compared with the letter
            // like any other key and counts as a miss.
            if (e.KeyCode == Keys.Space && !timer.Enabled)
            {
                StartTest(); e.Handled = true; return;
            }
            if (!timer.Enabled) return;
            // Bare modifier keys are skipped so that pressing Shift or Ctrl alone is not counted
            // as a miss. Keys.Menu is the Alt key.
            if (e.KeyCode == Keys.ShiftKey || e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.Menu) return;

            char target = letters[currentIndex];
            // For letter keys, KeyValue is the uppercase character code, so 'a' and 'A' both
            // match; keys such as digits or Enter produce other codes and count as misses.
            char typed = char.ToUpper((char)e.KeyValue);

            if (typed == target)
            {
                currentIndex++;
                // The last correct key ends the run here and returns early, so the display refresh
                // and clipboard copy below are skipped.
                if (currentIndex >= letters.Count)
                {
                    EndTest();
                    return;
                }
            }
            else
            {
                // A miss does not advance; the same letter stays until typed correctly, and each
                // wrong press adds one to that letter's count.
                if (errorCounts.ContainsKey(target)) errorCounts[target]++;
                else errorCounts[target] = 1;
            }

            // UpdateDisplay may start a delayed guide copy, while ReadCurrentLetter copies the
            // letter at once. With the guide on, the clipboard therefore holds the letter first
            // and the finger guide about half a second later.
            UpdateDisplay();
            ReadCurrentLetter();
        }

        /// <summary>
        /// Resets the per-run state, shuffles the letters and starts both the stopwatch and the
        /// display timer. totalErrorCounts and results are kept.
        /// </summary>
        private void StartTest()
        {
            currentIndex = 0;
            errorCounts.Clear();
            // Each letter gets a random sort key, which produces a new order for the run.
            letters = letters.OrderBy(_ => new Random().Next()).ToList();
            lblTimer.Text = "00分00秒00";
            lblAccuracy.Text = "正確率 100%";
            lblError.Text = "エラー 0";
            lblErrorDetails.Text = "";
            stopwatch.Restart();
            // Starting the timer marks the run as active, which ShowGuide below depends on; if
            // ShowGuide ran before this line, it would clear the guide instead.
            timer.Start();
            lblStart.Text = "";
            lblLetter.Text = letters[currentIndex].ToString();
            if (showGuide) ShowGuide(currentIndex);
            ReadCurrentLetter();
        }

        /// <summary>
        /// Shows the finger and row for the letter at index and copies that text to the clipboard
        /// after 500 ms. Outside a run, or past the end of the list, it clears the guide.
        /// </summary>
        private void ShowGuide(int index)
        {
            if (!timer.Enabled || index >= letters.Count)
            {
                lblGuide.Text = "";
                return;
            }

            var key = baseKeySequence.FirstOrDefault(x => x.key == letters[index]);
            if (key.key != default)
            {
                lblGuide.Text = $"{key.finger}\n{key.row}";

                // The one-shot timer stops and disposes itself on its first tick. It copies
                // whatever the guide label holds at that moment, not necessarily the text set
                // here.
                var delay = new System.Windows.Forms.Timer();
                delay.Interval = 500;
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
        /// Finishes a run: it freezes the clock, records the result block, copies a spoken-style
        /// summary to the clipboard and adds the run's misses to the session totals.
        /// </summary>
        private void EndTest()
        {
            stopwatch.Stop();
            timer.Stop();
            // After the stopwatch stops, this writes the exact final time, which the result block
            // below reads back from the label.
            UpdateTimer();
            lblStart.Text = "START: Space";
            lblLetter.Text = "";
            lblGuide.Text = "";

            playCount++;

            // Produces entries such as "Q2 Z1" in dictionary order, or an empty string when the
            // run had no misses.
            string errorLine = string.Join(" ", errorCounts.Select(kv => $"{kv.Key}{kv.Value}"));
            // The accuracy label is read before this method refreshes it. Because the last key of
            // a run is always a hit, the error count has not changed since the previous refresh,
            // so the label is already current.
            string resultBlock = $"{lblTimer.Text}\n{lblAccuracy.Text}\nエラー {errorCounts.Values.Sum()}";
            if (!string.IsNullOrEmpty(errorLine))
                resultBlock += "\n" + errorLine;

            results.Add(resultBlock);
            // Every new run marks the session as unsaved again, even if earlier runs were
            // exported.
            isResultExported = false;

            // 読み上げ用（先に作っておく）
            string readText = $"{lblTimer.Text}、{lblAccuracy.Text}、エラー {errorCounts.Values.Sum()}";
            if (!string.IsNullOrEmpty(errorLine))
                readText += "、" + errorLine;
            readText += "、スペースキーでスタート";

            // クリップボードにセット
            try { Clipboard.SetText(readText); } catch { }

            lblGuide.Text = "";
            UpdateDisplay();

            // Merged after the run's text is built; errorCounts keeps this run's values until the
            // next StartTest clears them.
            foreach (var kv in errorCounts)
            {
                if (totalErrorCounts.ContainsKey(kv.Key))
                    totalErrorCounts[kv.Key] += kv.Value;
                else
                    totalErrorCounts[kv.Key] = kv.Value;
            }

        }

        private void UpdateTimer()
        {
            var elapsed = stopwatch.Elapsed;
            // Uses only the Minutes component, so an hour or more wraps around. For example,
            // 83.456 s elapsed shows as "01分23秒45".
            lblTimer.Text = $"{elapsed.Minutes:D2}分{elapsed.Seconds:D2}秒{(elapsed.Milliseconds / 10):D2}";
        }

        /// <summary>
        /// Refreshes the letter, error total, accuracy and per-letter errors from errorCounts. With
        /// the guide enabled during a run, it also shows the guide and schedules its clipboard
        /// copy.
        /// </summary>
        private void UpdateDisplay()
        {
            if (timer.Enabled && currentIndex < letters.Count)
                lblLetter.Text = letters[currentIndex].ToString();

            lblError.Text = $"エラー {errorCounts.Values.Sum()}";
            // Counts every letter of the run plus every miss as keystrokes, even mid-run. With 26
            // letters and 4 misses, that is 26 / 30 ≈ 86.7%.
            int totalTyped = letters.Count + errorCounts.Values.Sum();
            double accuracy = totalTyped == 0 ? 100 : 100.0 * letters.Count / totalTyped;
            lblAccuracy.Text = $"正確率 {accuracy:0.0}%";
            lblErrorDetails.Text = string.Join("  ", errorCounts.Select(kv => $"{kv.Key}{kv.Value}"));

            if (showGuide && timer.Enabled && currentIndex < letters.Count)
            {
                ReadGuide();
            }
        }

        /// <summary>
        /// Copies the letter now being asked for to the clipboard; it does nothing once the index
        /// has passed the end.
        /// </summary>
        private void ReadCurrentLetter()
        {
            if (currentIndex < letters.Count)
            {
                try { Clipboard.SetText(letters[currentIndex].ToString()); } catch { }
            }
        }

        /// <summary>
        /// Works like ShowGuide but looks up the letter at currentIndex and does not check whether
        /// a run is active; UpdateDisplay makes that check before calling it.
        /// </summary>
        private void ReadGuide()
        {
            if (currentIndex >= letters.Count) return;
            char current = letters[currentIndex];
            var key = baseKeySequence.FirstOrDefault(x => x.key == current);
            if (key.key != default)
            {
                lblGuide.Text = $"{key.finger}\n{key.row}";

                var delay = new System.Windows.Forms.Timer();
                delay.Interval = 500;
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
        /// Builds a text report of every run, numbered from 1, then adds averages of time and
        /// accuracy and the session miss totals, and shows it in a modal ResultsForm.
        /// </summary>
        private void ShowResultsPage(object? sender, EventArgs e)
        {
            if (results.Count == 0)
            {
                MessageBox.Show("表示する成績がありません。");
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine(DateTime.Now.ToString("yyyy年M月d日"));
            sb.AppendLine();

            for (int i = 0; i < results.Count; i++)
            {
                sb.AppendLine($"{i + 1}回目");
                // Each line is written again with AppendLine, which turns the block's "\n"
                // separators into Environment.NewLine so the multiline TextBox shows them as
                // separate lines.
                using (var sr = new StringReader(results[i]))
                {
                    string? line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        sb.AppendLine(line);
                    }
                }
                sb.AppendLine();
            }

            // 累計を追加
            if (results.Count > 0)
            {
                // 時間平均
                TimeSpan totalTime = TimeSpan.Zero;
                foreach (var r in results)
                {
                    using (var sr = new StringReader(r))
                    {
                        string? line = sr.ReadLine();
                        if (!string.IsNullOrEmpty(line))
                        {
                            // The fixed positions rely on the "MM分SS秒CC" layout from UpdateTimer:
                            // "01分23秒45" gives 1 min, 23 s and 45 hundredths, added as 450 ms.
                            int min = int.Parse(line.Substring(0, 2));
                            int sec = int.Parse(line.Substring(3, 2));
                            int centis = int.Parse(line.Substring(6, 2));
                            totalTime += new TimeSpan(0, 0, min, sec, centis * 10);
                        }
                    }
                }
                // The mean is taken in milliseconds and then formatted like the clock. For
                // example, runs of 60 s and 90 s average to "01分15秒00".
                var avgTime = TimeSpan.FromMilliseconds(totalTime.TotalMilliseconds / results.Count);

                // 正確率平均
                double totalAcc = 0;
                foreach (var r in results)
                {
                    // Accuracy is found by its label prefix rather than by position; "正確率 86.7%"
                    // is reduced to "86.7" before parsing, and a line that fails to parse adds
                    // nothing but still counts in the divisor.
                    var accLine = r.Split('\n').FirstOrDefault(l => l.StartsWith("正確率"));
                    if (!string.IsNullOrEmpty(accLine))
                    {
                        string numStr = accLine.Replace("正確率", "").Replace("%", "").Trim();
                        if (double.TryParse(numStr, out double val))
                            totalAcc += val;
                    }
                }
                double avgAcc = totalAcc / results.Count;

                // エラー合算
                int totalErr = totalErrorCounts.Values.Sum();

                // 見出し付きで出力（全角スペース）
                sb.AppendLine("【累計】");
                sb.AppendLine($"平均時間　{avgTime.Minutes:D2}分{avgTime.Seconds:D2}秒{(avgTime.Milliseconds / 10):D2}");
                sb.AppendLine($"平均正確率　{avgAcc:0.0}%");
                sb.AppendLine($"エラー合計　{totalErr}");

                if (totalErrorCounts.Count > 0)
                {
                    // Unlike the per-run lines, the cumulative misses are sorted by letter, for
                    // example "A1 Q3 Z2".
                    string errorLine = string.Join(" ", totalErrorCounts.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}{kv.Value}"));
                    sb.AppendLine($"ミス　{errorLine}");
                }
            }

            // ShowDialog blocks until the results window closes, and the using declaration then
            // disposes it.
            using var resultsPage = new ResultsForm(sb.ToString());
            resultsPage.ShowDialog();
        }

        /// <summary>
        /// Asks for a file name and writes the same report as ShowResultsPage to that file as
        /// UTF-8, replacing any existing file. Only a confirmed dialog marks the results as
        /// exported.
        /// </summary>
        private void ExportResults(object? sender, EventArgs e)
        {
            if (results.Count == 0)
            {
                MessageBox.Show("保存する成績がありません。");
                return;
            }

            using var sfd = new SaveFileDialog
            {
                FileName = "AtoZR成績.txt",
                Filter = "テキストファイル (*.txt)|*.txt",
                Title = "成績を保存",
                InitialDirectory = lastFolder
            };

            if (sfd.ShowDialog() == DialogResult.OK)
            {
                // The folder is remembered and saved to settings before the file is written, so it
                // is kept even if the write then fails.
                lastFolder = Path.GetDirectoryName(sfd.FileName) ?? lastFolder;
                Properties.Settings.Default.LastFolder = lastFolder;
                Properties.Settings.Default.Save();

                using (var sw = new StreamWriter(sfd.FileName, false, Encoding.UTF8))
                {
                    sw.WriteLine(DateTime.Now.ToString("yyyy年M月d日"));
                    sw.WriteLine();

                    for (int i = 0; i < results.Count; i++)
                    {
                        sw.WriteLine($"{i + 1}回目");
                        // The block is written as stored, with "\n" between its lines, unlike the
                        // on-screen report, which rewrites each line.
                        sw.WriteLine(results[i]);
                        sw.WriteLine();
                    }

                    if (results.Count > 0)
                    {
                        // 時間平均
                        TimeSpan totalTime = TimeSpan.Zero;
                        foreach (var r in results)
                        {
                            using (var sr = new StringReader(r))
                            {
                                string? line = sr.ReadLine();
                                if (!string.IsNullOrEmpty(line))
                                {
                                    int min = int.Parse(line.Substring(0, 2));
                                    int sec = int.Parse(line.Substring(3, 2));
                                    int centis = int.Parse(line.Substring(6, 2));
                                    totalTime += new TimeSpan(0, 0, min, sec, centis * 10);
                                }
                            }
                        }
                        var avgTime = TimeSpan.FromMilliseconds(totalTime.TotalMilliseconds / results.Count);

                        // 正確率平均
                        double totalAcc = 0;
                        foreach (var r in results)
                        {
                            var accLine = r.Split('\n').FirstOrDefault(l => l.StartsWith("正確率"));
                            if (!string.IsNullOrEmpty(accLine))
                            {
                                string numStr = accLine.Replace("正確率", "").Replace("%", "").Trim();
                                if (double.TryParse(numStr, out double val))
                                    totalAcc += val;
                            }
                        }
                        double avgAcc = totalAcc / results.Count;

                        // エラー合算
                        int totalErr = totalErrorCounts.Values.Sum();

                        // 見出し付きで出力（全角スペース）
                        sw.WriteLine("【累計】");
                        sw.WriteLine($"平均時間　{avgTime.Minutes:D2}分{avgTime.Seconds:D2}秒{(avgTime.Milliseconds / 10):D2}");
                        sw.WriteLine($"平均正確率　{avgAcc:0.0}%");
                        sw.WriteLine($"エラー合計　{totalErr}");

                        if (totalErrorCounts.Count > 0)
                        {
                            string errorLine = string.Join(" ", totalErrorCounts.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}{kv.Value}"));
                            sw.WriteLine("ミス　" + errorLine);
                        }
                    }
                }

                // Reached only after the writer has closed without an exception; a cancelled
                // dialog leaves the flag false, and FormClosing relies on that.
                isResultExported = true;
            }
        }

        /// <summary>
        /// Asks before closing when there are unsaved runs. Yes saves, and closing is cancelled if
        /// the save dialog was dismissed; No closes without saving; Cancel keeps the form open.
        /// </summary>
        private void AtoZRForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            if (!isResultExported && results.Count > 0)
            {
                var result = MessageBox.Show("成績を保存していません。\n保存しますか？", "確認", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                if (result == DialogResult.Yes)
                {
                    // ExportResults reports success only through isResultExported, which is why
                    // the flag is checked right after the call.
                    ExportResults(null, EventArgs.Empty);
                    if (!isResultExported)
                    {
                        e.Cancel = true;
                    }
                }
                else if (result == DialogResult.Cancel)
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Read-only, maximized viewer for the report text, with a File menu whose Close item shuts
        /// it. Its menu items are enlarged while the menu is open, as in the main form.
        /// </summary>
        public class ResultsForm : Form
        {
            private TextBox txtResults = null!;

            public ResultsForm(string content)
            {
                Text = "成績ページ";
                WindowState = FormWindowState.Maximized;
                BackColor = Color.Black;
                ForeColor = Color.White;

                var menu = MenuHelper.CreateMenuStrip();
                var fileMenu = new ToolStripMenuItem("ファイル(&F)");
                fileMenu.DropDownItems.Add("閉じる(&X)", null, (s, e) => Close());

                fileMenu.DropDownOpening += (s, e) =>
                {
                    foreach (ToolStripItem it in fileMenu.DropDownItems)
                    {
                        it.Tag = it.Font; // 元のFontをTagに保存
                        it.Font = new Font(it.Font.FontFamily, 26f); // サイズ26に置換
                    }
                };

                // ドロップダウンが閉じられたとき：子アイテムのFontをTagから戻す
                fileMenu.DropDownClosed += (s, e) =>
                {
                    foreach (ToolStripItem it in fileMenu.DropDownItems)
                    {
                        if (it.Tag is Font orig) it.Font = orig;
                    }
                };

                menu.Items.Add(fileMenu);
                MainMenuStrip = menu;
                Controls.Add(menu);

                txtResults = new TextBox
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
                // Placing the caret at the start and scrolling to it makes the view open at the
                // top of the report, with nothing selected.
                txtResults.SelectionStart = 0;
                txtResults.SelectionLength = 0;
                txtResults.ScrollToCaret();
                Controls.Add(txtResults);
                MainMenuStrip = menu;
                // Bringing the fill-docked box to the front makes it dock last, so it takes only
                // the space the menu strip leaves instead of lying under it.
                txtResults.BringToFront();
            }

            
        }
    }
}
