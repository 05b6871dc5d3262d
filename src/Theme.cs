using System;
using System.Drawing;
using System.Windows.Forms;

namespace Renremex
{
    /// <summary>Colours, fonts and the shared label and button look of every form.</summary>
    internal static class Theme
    {
        public static readonly Color Navy = Color.FromArgb(16, 37, 58);
        public static readonly Color Teal = Color.FromArgb(0, 128, 122);
        public static readonly Color Pale = Color.FromArgb(243, 246, 249);
        public static readonly Color Ink = Color.FromArgb(28, 38, 54);
        public static readonly Color Muted = Color.FromArgb(98, 113, 130);

        public static Font Font(float size, FontStyle style = FontStyle.Regular) { return new Font("Segoe UI", size, style); }
        public static Label Label(string text, float size, Color color) { return new Label { Text = text, Font = Font(size), ForeColor = color, AutoSize = true, BackColor = Color.Transparent }; }
        public static Button Button(string text, int width, EventHandler click, bool primary = false)
        {
            Button button = new Button { Text = text, Size = new Size(width, 34), FlatStyle = FlatStyle.Flat, BackColor = primary ? Teal : Color.White, ForeColor = primary ? Color.White : Ink, Font = Font(9, primary ? FontStyle.Bold : FontStyle.Regular), Cursor = Cursors.Hand, Margin = new Padding(3), UseVisualStyleBackColor = false };
            button.FlatAppearance.BorderColor = primary ? Teal : Color.FromArgb(200, 210, 220); button.Click += click;
            return button;
        }

        /// <summary>
        /// Called by every form just before it is shown: scales it to the screen's DPI and attaches
        /// it to L, so it shows the chosen language and follows a switch.
        /// </summary>
        public static void ScaleForm(Form form)
        {
            float factor; using (Graphics g = form.CreateGraphics()) factor = g.DpiX / 96f;
            if (Math.Abs(factor - 1) > .01f) form.Scale(new SizeF(factor, factor));
            L.Attach(form);
        }
    }

    /// <summary>Message boxes with text and caption in the chosen language.</summary>
    internal static class UiMessage
    {
        public static DialogResult Show(IWin32Window owner, string text, string caption) { return Show(owner, text, caption, MessageBoxButtons.OK, MessageBoxIcon.None); }
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) { return MessageBox.Show(owner, L.T(text), L.T(caption), buttons, icon); }
    }

    /// <summary>Common dialogs with title and filter in the chosen language.</summary>
    internal static class UiDialogs
    {
        public static DialogResult Show(CommonDialog dialog, IWin32Window owner)
        {
            FileDialog file = dialog as FileDialog;
            if (file != null) { file.Title = L.T(file.Title); file.Filter = L.T(file.Filter); }
            return dialog.ShowDialog(owner);
        }
    }
}
