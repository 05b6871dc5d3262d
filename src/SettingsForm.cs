/*
 * Shows a fixed-size dialog for choosing the interface language, a global capture shortcut and
 * whether the program starts with Windows. Key presses in the read-only shortcut box become a key
 * plus modifier flags, held in fields that the constructor and the reset button also set through
 * SetShortcut. Save first hands those fields to the caller's callback and stops if it refuses.
 * Otherwise it writes or removes the current user's Run value, saves AppSettings and switches
 * L.Language, then closes with OK. Any exception keeps the dialog open with a warning.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Renremex
{
    /// <summary>
    /// Language, global capture shortcut and start with Windows. applyHotkey registers a shortcut
    /// and answers false when it cannot be used; the settings are saved only after it accepts.
    /// </summary>
    internal sealed class SettingsForm : Form
    {
        /// <summary>
        /// The Run key under the current user holds one value named RunName, and Save only ever
        /// writes or deletes that value.
        /// </summary>
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", RunName = "RenvoRio Snipping tool";
        /// <summary>
        /// Called once per Save, before anything is written; a false answer stops the save and
        /// leaves the dialog open.
        /// </summary>
        readonly Func<Keys, uint, bool> applyHotkey;
        readonly ComboBox language = new ComboBox();
        readonly TextBox shortcut = new TextBox();
        readonly CheckBox startup = new CheckBox();
        /// <summary>
        /// The shortcut currently shown, as a key and AppSettings modifier flags; only SetShortcut
        /// writes them, so they always match the box text.
        /// </summary>
        Keys key; uint modifiers;

        public SettingsForm(Func<Keys, uint, bool> applyHotkey)
        {
            SuspendLayout();
            this.applyHotkey = applyHotkey; AppSettings settings = AppSettings.Current;
            Text = "Settings · WELROFEN-Snipp"; ClientSize = new Size(480, 380); FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent; MaximizeBox = MinimizeBox = false; BackColor = Color.White; Font = Theme.Font(10);
            Label title = Theme.Label("Preferanser", 16, Theme.Ink); title.Font = Theme.Font(16, FontStyle.Bold); title.Location = new Point(24, 18); Controls.Add(title);
            AddLabel("Språk", 70);
            // Index 1 maps to "nb" and any other stored language to index 0; Save maps the index
            // back the same way.
            language.DropDownStyle = ComboBoxStyle.DropDownList; language.Items.AddRange(new object[] { "Engelsk", "Norsk (bokmål)" }); language.SelectedIndex = settings.Language == "nb" ? 1 : 0; language.SetBounds(26, 92, 280, 28); Controls.Add(language);
            AddLabel("Global hurtigtast for skjermfangst", 138);
            // Read-only with shortcuts disabled, so key presses reach RecordShortcut without
            // editing the text or copying and pasting.
            shortcut.ReadOnly = true; shortcut.BackColor = Color.White; shortcut.ShortcutsEnabled = false; shortcut.SetBounds(26, 160, 280, 28); shortcut.KeyDown += RecordShortcut; Controls.Add(shortcut);
            Button reset = Theme.Button("Gjenopprett standard", 150, (s, e) => SetShortcut(Keys.A, AppSettings.ModControl | AppSettings.ModShift)); reset.Location = new Point(316, 157); Controls.Add(reset);
            Label hint = Theme.Label("Klikk i feltet og trykk hurtigtasten. Hold programmet åpent for å ta bilder fra andre programmer.", 9, Theme.Muted); hint.AutoSize = false; hint.SetBounds(26, 196, 430, 40); Controls.Add(hint);
            startup.Text = "Start med Windows"; startup.Checked = settings.StartWithWindows; startup.SetBounds(26, 248, 300, 26); Controls.Add(startup);
            Button save = Theme.Button("Lagre innstillinger", 170, (s, e) => Save(), true); save.Location = new Point(286, 322); Controls.Add(save);
            Button cancel = Theme.Button("Avbryt", 100, (s, e) => DialogResult = DialogResult.Cancel); cancel.Location = new Point(176, 322); Controls.Add(cancel); CancelButton = cancel;
            // The stored hotkey goes through the same path as the reset button, so the fields and
            // the text agree from the start.
            SetShortcut((Keys)settings.Hotkey, settings.Modifiers);
            Theme.ScaleForm(this);
            ResumeLayout(true);
        }

        void AddLabel(string text, int y) { Label label = Theme.Label(text, 9, Theme.Muted); label.Location = new Point(26, y); Controls.Add(label); }
        void SetShortcut(Keys newKey, uint newModifiers) { key = newKey; modifiers = newModifiers; shortcut.Text = AppSettings.HotkeyText(key, modifiers); }

        /// <summary>Takes the combination pressed in the field; one without a modifier is not taken.</summary>
        void RecordShortcut(object sender, KeyEventArgs e)
        {
            // Every key press is swallowed, so the box text changes only through SetShortcut, even
            // when the combination is rejected.
            e.Handled = e.SuppressKeyPress = true;
            // Builds the flag set from the held modifiers; for example Ctrl+Shift gives ModControl
            // | ModShift, the same value the reset button uses.
            uint pressed = (e.Control ? AppSettings.ModControl : 0) | (e.Alt ? AppSettings.ModAlt : 0) | (e.Shift ? AppSettings.ModShift : 0);
            // A rejected combination leaves the previous key and modifiers in place.
            if (AppSettings.ValidHotkey(e.KeyCode, pressed)) SetShortcut(e.KeyCode, pressed);
        }

        void Save()
        {
            // The hotkey is applied before the settings are built, so a refused shortcut leaves
            // the registry and the saved settings unchanged.
            if (!applyHotkey(key, modifiers)) { UiMessage.Show(this, "Denne hurtigtasten er allerede i bruk. Velg en annen hurtigtast.", "Hurtigtasten er utilgjengelig", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            try
            {
                AppSettings settings = new AppSettings { Language = language.SelectedIndex == 1 ? "nb" : "en", Hotkey = (int)key, Modifiers = modifiers, StartWithWindows = startup.Checked };
                // When checked, the Run value is the quoted executable path followed by
                // --background. When unchecked, the value is deleted, and passing false lets that
                // succeed when no value exists.
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey)) { if (settings.StartWithWindows) run.SetValue(RunName, "\"" + Application.ExecutablePath + "\" --background"); else run.DeleteValue(RunName, false); }
                // The dialog closes with OK only after both the registry write and settings.Save
                // succeed; a failure in either lands in the catch below.
                settings.Save(); L.Language = settings.Language; DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { UiMessage.Show(this, ex.Message, "Innstillingene kunne ikke lagres", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
