using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Renremex
{
    /// <summary>
    /// The user's settings: language, global capture shortcut (Win32 MOD_ flags) and start with
    /// Windows. Stored as JSON beside the library; a missing or unreadable file gives the defaults.
    /// </summary>
    public sealed class AppSettings
    {
        public const uint ModAlt = 1, ModControl = 2, ModShift = 4, ModWin = 8;
        static AppSettings current;

        public string Language { get; set; }
        public int Hotkey { get; set; }
        public uint Modifiers { get; set; }
        public bool StartWithWindows { get; set; }

        public AppSettings() { Language = "en"; Hotkey = (int)Keys.A; Modifiers = ModControl | ModShift; }

        public static AppSettings Current { get { if (current == null) current = Load(); return current; } }

        static string FilePath { get { return Path.Combine(Path.GetDirectoryName(ProjectStore.LibraryDirectory), "settings.json"); } }

        static AppSettings Load()
        {
            try { return File.Exists(FilePath) ? new JavaScriptSerializer().Deserialize<AppSettings>(File.ReadAllText(FilePath, Encoding.UTF8)) ?? new AppSettings() : new AppSettings(); }
            catch { return new AppSettings(); }
        }

        /// <summary>Writes these settings to disk and makes them the current ones.</summary>
        public void Save()
        {
            ProjectStore.AtomicWrite(FilePath, new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(this)));
            current = this;
        }

        /// <summary>A key that is not itself a modifier, with at least one of Ctrl, Alt, Shift and Win.</summary>
        public static bool ValidHotkey(Keys key, uint modifiers)
        {
            Keys code = key & Keys.KeyCode;
            if (code != key || code == Keys.None || code == Keys.ShiftKey || code == Keys.ControlKey || code == Keys.Menu || code == Keys.LWin || code == Keys.RWin
                || code == Keys.LShiftKey || code == Keys.RShiftKey || code == Keys.LControlKey || code == Keys.RControlKey || code == Keys.LMenu || code == Keys.RMenu) return false;
            return (modifiers & (ModAlt | ModControl | ModShift | ModWin)) != 0;
        }

        /// <summary>The shortcut as the capture menu shows it, for example "Ctrl+Shift+A".</summary>
        public static string HotkeyText(Keys key, uint modifiers)
        {
            StringBuilder text = new StringBuilder();
            if ((modifiers & ModControl) != 0) text.Append("Ctrl+");
            if ((modifiers & ModAlt) != 0) text.Append("Alt+");
            if ((modifiers & ModShift) != 0) text.Append("Shift+");
            if ((modifiers & ModWin) != 0) text.Append("Win+");
            return text.Append(key >= Keys.D0 && key <= Keys.D9 ? ((char)('0' + (key - Keys.D0))).ToString() : key.ToString()).ToString();
        }
    }
}
