/*
 * Builds a fixed-size dialog that shows the licence state from LicenseManager and lets the user
 * activate this PC with the key typed in. The constructor places the controls at fixed positions,
 * fills them through ShowState and only then scales the form. ShowState is the one place that maps
 * LicenseManager's state to the labels and to whether the key box and button can be used. The
 * activate button awaits LicenseManager.ActivateAsync, re-reads the state with ShowState and then
 * shows the call's own message.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Renremex
{
    /// <summary>Edition and licence status, this PC's machine ID and activation with a licence key.</summary>
    internal sealed class ActivationForm : Form
    {
        /// <summary>
        /// These are kept as fields because ShowState rewrites them after construction and after
        /// each activation attempt.
        /// </summary>
        readonly Label edition, status, lease;
        readonly TextBox keyBox = new TextBox();
        readonly Button activate;

        public ActivationForm()
        {
            // Layout stays suspended while the controls are added, and is resumed with a full pass
            // only after Theme.ScaleForm has run.
            SuspendLayout();
            Text = "License and activation · WELROFEN-Snipp"; ClientSize = new Size(520, 480); FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent; MaximizeBox = MinimizeBox = false; BackColor = Color.White; Font = Theme.Font(10);
            Label title = Theme.Label("Lisens og aktivering", 16, Theme.Ink); title.Font = Theme.Font(16, FontStyle.Bold); title.Location = new Point(24, 18); Controls.Add(title);
            edition = Theme.Label("", 11, Theme.Teal); edition.Font = Theme.Font(11, FontStyle.Bold); edition.Location = new Point(26, 62); Controls.Add(edition);
            Label info = Theme.Label("Én lisens aktiverer én PC. Samme kode kan ikke aktivere en annen PC. Reaktivering på den opprinnelige PC-en er tillatt.", 9, Theme.Muted); info.AutoSize = false; info.SetBounds(26, 92, 470, 40); Controls.Add(info);
            AddLabel("Maskin-ID", 142);
            TextBox machine = new TextBox { ReadOnly = true, Text = LicenseManager.MachineId, BackColor = Color.White }; machine.SetBounds(26, 164, 300, 28); Controls.Add(machine);
            Button copy = Theme.Button("Kopier maskin-ID", 160, (s, e) => Clipboard.SetText(LicenseManager.MachineId)); copy.Location = new Point(336, 161); Controls.Add(copy);
            AddLabel("Lisensnøkkel", 206);
            keyBox.SetBounds(26, 228, 470, 28); Controls.Add(keyBox);
            // The async lambda lets the click handler await the activation without blocking the UI
            // thread.
            activate = Theme.Button("Aktiver denne PC-en", 190, async (s, e) => await ActivateLicense(), true); activate.Location = new Point(26, 268); Controls.Add(activate);
            AddLabel("Lisensstatus", 318);
            status = Theme.Label("", 10, Theme.Ink); status.AutoSize = false; status.SetBounds(26, 340, 470, 48); Controls.Add(status);
            lease = Theme.Label("", 9, Theme.Muted); lease.AutoSize = false; lease.SetBounds(26, 390, 470, 40); Controls.Add(lease);
            Button close = Theme.Button("Lukk", 100, (s, e) => Close()); close.Location = new Point(396, 434); Controls.Add(close); CancelButton = close;
            // ShowState needs every field assigned above, so it runs after all controls exist and
            // before the form is scaled.
            ShowState();
            Theme.ScaleForm(this);
            ResumeLayout(true);
        }

        void AddLabel(string text, int y) { Label label = Theme.Label(text, 9, Theme.Muted); label.Location = new Point(26, y); Controls.Add(label); }

        void ShowState()
        {
            edition.Text = LicenseManager.ModeLabel;
            // A demo-only build cannot activate anything, so the key box and the button are
            // disabled together.
            keyBox.Enabled = activate.Enabled = !LicenseManager.IsDemoOnly;
            // In order of precedence: the demo-only note, the activated note, or the last renewal
            // error, with an empty text when there is none.
            status.Text = LicenseManager.IsDemoOnly ? "Installer lisensutgaven for å aktivere denne PC-en." : LicenseManager.IsLicensed ? "Denne PC-en er aktivert." : LicenseManager.LastError ?? "";
            // The lease line appears only for a licensed PC with a lease end; LeaseUntil is
            // already in local time.
            lease.Text = LicenseManager.IsLicensed && LicenseManager.LeaseUntil.HasValue ? "Lisensen kontrolleres hver sjuende dag.\nFrakoblet tilgang til: " + LicenseManager.LeaseUntil.Value.ToString("dd.MM.yyyy HH:mm") : "";
        }

        async Task ActivateLicense()
        {
            // The button stays disabled during the request so that a second click cannot start
            // another one; ShowState enables it again afterwards unless the build is demo-only.
            activate.Enabled = false; status.Text = "Kontakter aktiveringstjenesten ...";
            ActivationResult result = await LicenseManager.ActivateAsync(keyBox.Text);
            // The form may have been closed while the request was awaited, and its controls are
            // then disposed, so the result is dropped.
            if (IsDisposed) return;
            // ShowState overwrites the status text, so the call's own message is set after it and
            // stays visible on failure too.
            ShowState(); status.Text = result.Message;
            if (result.Success) UiMessage.Show(this, result.Message, "Lisens aktivert", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
