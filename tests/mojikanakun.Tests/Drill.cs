/*
 * Plays the letter and symbol drills by sending each form's own key handlers the key for whatever
 * item is on screen, and collects the items in the order they were shown.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace mojikanakun.Tests
{
    // A to Z と記号のドリルを、表示された文字どおりにキーを押して進める
    internal static class Drill
    {
        public static void Start(Form form)
        {
            Ui.KeyDown(form, form.GetType().Name + "_KeyDown", Keys.Space);
            // SymbolsForm reads typed characters through KeyPress, so a space character is also
            // sent there to start its round.
            if (form is SymbolsForm) Press(form, ' ');
        }

        public static void Press(Form form, char c)
        {
            if (form is SymbolsForm)
                Ui.Call(form, "SymbolsForm_KeyPress", form, new KeyPressEventArgs(c));
            else
                Ui.KeyDown(form, form.GetType().Name + "_KeyDown", (Keys)char.ToUpper(c));
        }

        public static string Current(Form form) => Ui.Text(form, "lblLetter");

        // 1 ラウンドを最後まで打つ。wrong が返す文字は、その項目の前に打つ誤りのキー
        public static List<string> PlayRound(Form form, Func<string, string> wrong = null, int stopBefore = 0)
        {
            var shown = new List<string>();
            Start(form);
            // Symbol rounds have 21 items and letter rounds 26; stopBefore leaves that many items
            // at the end untyped.
            int count = form is SymbolsForm ? 21 : 26;
            for (int i = 0; i < count - stopBefore; i++)
            {
                string item = Current(form);
                shown.Add(item);
                foreach (char w in wrong?.Invoke(item) ?? "") Press(form, w);
                Press(form, item[0]);
            }
            return shown;
        }

        // 記録した成績を捨てて閉じる（保存の確認を出さない）
        public static void Close(Form form)
        {
            Ui.Get<System.Collections.IList>(form, "results").Clear();
            form.Close();
        }

        public static string ResultsPage(Form form) => Ui.ReadWindow("成績ページ", () => Ui.Call(form, "ShowResultsPage", null, EventArgs.Empty));
    }
}
