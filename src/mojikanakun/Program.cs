/*
 * Entry point: registers code-page encodings such as Shift-JIS, applies the application
 * configuration, and runs the menu form until it closes.
 */
using System;
using System.Windows.Forms;

namespace mojikanakun
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            // アプリ開始時にShift-JIS対応を登録
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

            ApplicationConfiguration.Initialize();
            Application.Run(new MenuForm());
        }
    }
}
