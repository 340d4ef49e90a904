/*
 * Drives real WinForms windows from tests: shows a form and pumps its message loop, calls private
 * handlers and reads private fields by reflection, and answers dialogs with a timer that polls the
 * open forms. A WhenOpen handler must be registered before the call that opens a modal dialog,
 * because that call returns only once the dialog closes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// フォームはすべて同じ UI スレッドで動かす
[assembly: CollectionBehavior(DisableTestParallelization = true, MaxParallelThreads = 1)]

namespace mojikanakun.Tests
{
    // 実際のフォームを Xvfb 上に表示し、フォーム自身のハンドラーを呼んで操作する
    internal static class Ui
    {
        /// <summary>
        /// Covers instance and static members of any visibility, so private handlers and fields can
        /// be reached.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static T Show<T>(T form) where T : Form
        {
            form.Show();
            // 600 ms of pumping lets the form finish showing before the test acts on it.
            Pump(600);
            return form;
        }

        public static void Pump(int ms = 60)
        {
            var sw = Stopwatch.StartNew();
            // DoEvents runs at least once, even when ms is 0.
            do Application.DoEvents(); while (sw.ElapsedMilliseconds < ms);
        }

        public static object Call(object target, string method, params object[] args)
        {
            // Picks the first method with the given name and argument count; argument types are
            // not compared.
            var m = target.GetType().GetMethods(Any).First(x => x.Name == method && x.GetParameters().Length == args.Length);
            return m.Invoke(target, args);
        }

        public static T Get<T>(object target, string field) => (T)target.GetType().GetField(field, Any).GetValue(target);

        public static string Text(object target, string control) => Get<Control>(target, control).Text;

        public static KeyEventArgs KeyDown(object target, string handler, Keys keys)
        {
            var e = new KeyEventArgs(keys);
            Call(target, handler, target, e);
            // The args are returned so callers can inspect flags the handler set, such as
            // SuppressKeyPress.
            return e;
        }

        public static string Clip() => Clipboard.GetText();

        // 開いたダイアログ（ファイル選択・メッセージボックスなど）を、タイトルで見つけて操作する
        public static void WhenOpen(Func<Form, bool> match, Action<Form> act)
        {
            // A WinForms Timer ticks on the UI thread, including inside a modal dialog's loop,
            // which lets a dialog opened by a blocking call be answered.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(match);
                if (form == null) return;
                // The timer is stopped and disposed before act runs, so act can open another
                // dialog without this tick firing again; until a match appears it polls every 100
                // ms.
                timer.Stop();
                timer.Dispose();
                act(form);
            };
            timer.Start();
        }

        public static void Click(Form dialog, string button) =>
            dialog.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();

        // ファイルダイアログにパスを入力して開く／保存する
        public static void AnswerFileDialog(string path) => WhenOpen(f => f.GetType().Name == "DialogForm", f =>
        {
            f.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            f.Controls.OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
        });

        // モーダル／モードレスのウィンドウを開き、その中のテキストボックスの内容を読んで閉じる
        public static string ReadWindow(string title, Action open)
        {
            string text = null;
            WhenOpen(f => f.Text == title, f =>
            {
                text = Find<TextBox>(f).Text.Replace("\r\n", "\n");
                f.Close();
            });
            open();
            var sw = Stopwatch.StartNew();
            while (text == null && sw.ElapsedMilliseconds < 5000) Pump();
            return text;
        }

        public static T Find<T>(Control parent) where T : Control =>
            parent.Controls.OfType<T>().FirstOrDefault() ?? parent.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(c => c != null);

        // 一時フォルダーのファイル（前回の内容は消す：保存ダイアログに上書き確認を出させない）
        public static string TempFile(string name)
        {
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mojikanakun-tests");
            System.IO.Directory.CreateDirectory(dir);
            // File.Delete does nothing when the file is missing, so this also works on a first
            // run.
            System.IO.File.Delete(System.IO.Path.Combine(dir, name));
            return System.IO.Path.Combine(dir, name);
        }
    }
}
