/*
 * Checks the global-shortcut rules and the settings dialog. HotkeyText and ValidHotkey are tested
 * directly. The dialog is then driven by queued answers that pick a language and press a key in
 * the shortcut box. The saved choice must switch the open editor's texts and capture menu, and it
 * must be read back from storage once the cached settings are cleared. The finally block saves
 * default settings and resets English so later tests start from defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Renremex.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ShortcutNeedsAKeyAndAModifierAndReadsAsTheMenuShowsIt()
        {
            Assert.Equal("Ctrl+Shift+A", AppSettings.HotkeyText(Keys.A, AppSettings.ModControl | AppSettings.ModShift));
            // Modifier value 15 combines all four modifiers, which read in the order Ctrl, Alt,
            // Shift, Win; D5 reads as 5.
            Assert.Equal("Ctrl+Alt+Shift+Win+5", AppSettings.HotkeyText(Keys.D5, 15));
            Assert.True(AppSettings.ValidHotkey(Keys.F5, AppSettings.ModAlt));
            // A shortcut needs at least one modifier, cannot be a bare modifier key, and is
            // refused when the key itself carries modifier bits.
            Assert.False(AppSettings.ValidHotkey(Keys.F5, 0));
            Assert.False(AppSettings.ValidHotkey(Keys.ShiftKey, AppSettings.ModControl));
            Assert.False(AppSettings.ValidHotkey(Keys.A | Keys.Control, AppSettings.ModControl));
        }

        /// <summary>
        /// The log records the shortcut box's text after the key press. Both save captions are
        /// accepted because the dialog may already be showing Norwegian.
        /// </summary>
        static Action<Form> Settings(int language, Keys pressed, List<string> log = null)
        {
            return f =>
            {
                Ui.All<ComboBox>(f).First().SelectedIndex = language;
                // OnKeyDown is invoked directly, so the box handles the key as if it were pressed.
                TextBox field = Ui.All<TextBox>(f).First(); Ui.Call(field, "OnKeyDown", new KeyEventArgs(pressed));
                if (log != null) log.Add(field.Text);
                Ui.All<Button>(f).Last(b => b.Text == "Save settings" || b.Text == "Lagre innstillinger").PerformClick();
            };
        }

        [Fact]
        public void SavedLanguageAndShortcutSwitchTheProgramAndSurviveARestart()
        {
            try
            {
                using (var editor = new Editor())
                    Ui.Run(() =>
                    {
                        var shown = new List<string>();
                        Ui.Answer(Settings(0, Keys.K, shown)); editor.Call("ShowSettings");
                        // K alone has no modifier, so the box is expected to keep showing the
                        // existing Ctrl+Shift+A.
                        Assert.Equal("Ctrl+Shift+A", shown[0]);
                        // Index 1 is Norwegian, and K with Ctrl and Alt becomes the new shortcut.
                        Ui.Answer(Settings(1, Keys.K | Keys.Control | Keys.Alt)); editor.Call("ShowSettings");
                        Assert.Equal("nb", L.Language);
                        Assert.Contains(Ui.All<Button>(editor.Form), b => b.Text == "Åpne");
                        Assert.EndsWith("[Demoutgave]", editor.Form.Text);
                        Assert.Equal("Ta skjermutsnitt    Ctrl+Alt+K", ((ContextMenuStrip)Ui.Call(editor.Form, "CaptureMenu")).Items[0].Text);

                        var refused = new List<string>();
                        // The registration callback always returns false, so saving must be
                        // refused. The dialog stays open and shows one message, in Norwegian,
                        // which Ui.Reply captures.
                        using (var form = new SettingsForm((key, modifiers) => false))
                        {
                            Ui.Answer(Ui.Reply(refused)); form.Show(); Settings(0, Keys.F9 | Keys.Shift)(form);
                            Assert.Equal(DialogResult.None, form.DialogResult);
                        }
                        Assert.Equal(new[] { "Hurtigtasten er utilgjengelig: Denne hurtigtasten er allerede i bruk. Velg en annen hurtigtast." }, refused);
                    });
                // Clearing the private static cache forces Current to reload what Save stored.
                typeof(AppSettings).GetField("current", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
                Assert.Equal("nb", AppSettings.Current.Language);
                Assert.Equal(Keys.K, (Keys)AppSettings.Current.Hotkey);
                Assert.Equal(AppSettings.ModControl | AppSettings.ModAlt, AppSettings.Current.Modifiers);
            }
            finally { Ui.Run(() => { new AppSettings().Save(); L.Language = "en"; }); }
        }
    }
}
