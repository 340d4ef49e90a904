/*
 * Turns on visual styles and GDI text rendering; must run before any window exists.
 */
using System.Windows.Forms;

namespace mojikanakun
{
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
