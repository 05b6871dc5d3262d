using System;
using System.Linq;
using System.Windows.Forms;

namespace Renremex
{
    internal static class Program
    {
        /// <summary>
        /// Starts the editor in the saved language. The first argument that is not an option is an
        /// image or .klipp file to open; --background starts hidden (start with Windows).
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            L.Language = AppSettings.Current.Language;
            NativeCapture.Translate = L.T;
            string path = args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal));
            bool background = args.Any(a => a.Equals("--background", StringComparison.OrdinalIgnoreCase));
            Application.Run(new MainForm(path, background));
        }
    }
}
