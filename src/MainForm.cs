/*
 * Hosts the whole screenshot editor: it builds the header commands, edit bar, tool column,
 * inspector and scrollable workspace around one EditorCanvas, and keeps exactly one SnipDocument
 * open at a time. Opening, pasting, capturing, blank canvases, guides, interval frames and the
 * demo all end in SetDocument, which disposes the previous document and resets dirty state, zoom
 * and inspector. Edits follow a fixed pattern: doc.SaveUndo before changing the image or marks,
 * then MarkDirty to bump the revision and refresh title, undo buttons and review controls. Review
 * points are positioned with ReviewLayout and EnsureReviewRoom, which grows the canvas and shifts
 * every mark when a comment box leaves the image. Paid features are gated through LicenseManager,
 * a timer renews the license lease, and a system-wide hotkey arrives as a window message in
 * WndProc.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
namespace Renremex {
    /// <summary>
    /// Only the form's own handlers and timers touch its fields, so the busy flags below are plain
    /// bools rather than synchronized state.
    /// </summary>
    internal sealed class MainForm : Form {
        /// <summary>
        /// The single open document; the form owns it and disposes it when SetDocument replaces it
        /// and when the form closes.
        /// </summary>
        SnipDocument doc;
        EditorCanvas canvas = new EditorCanvas();
        Panel workspace = new Panel(), inspector = new Panel();
        FlowLayoutPanel tools = new FlowLayoutPanel();
        Label status = new Label(), documentTitle = new Label(), toolTitle = new Label(), toolHint = new Label(), dimensions = new Label();
        TextBox titleBox = new TextBox(), tagsBox = new TextBox();
        NumericUpDown strokeBox = new NumericUpDown(), fontBox = new NumericUpDown(), delayBox = new NumericUpDown();
        CheckBox fillBox = new CheckBox(), cursorBox = new CheckBox();
        ComboBox zoomBox = new ComboBox();
        Button undo, redo, colorButton;
        /// <summary>
        /// updating suppresses the inspector change handlers while code loads values into the
        /// boxes; captureBusy blocks reentrant captures and recordings and cancels closing; ocrBusy
        /// allows only one recognition at a time.
        /// </summary>
        bool dirty, updating, captureBusy, ocrBusy;
        /// <summary>
        /// Incremented by SetDocument and MarkDirty, so an async operation can compare a saved
        /// value afterwards to detect that the image changed while it waited.
        /// </summary>
        int revision;
        /// <summary>
        /// Optional second save target besides the library copy; SetDocument clears it, and
        /// OpenPath for .klipp files and Save As set it again.
        /// </summary>
        string externalPath;
        string initialPath;
        Dictionary<string, Button> toolButtons = new Dictionary<string, Button>();
        /// <summary>
        /// A non-null intervalTimer means interval capture is running, and several commands test it
        /// to refuse to start while it runs.
        /// </summary>
        System.Windows.Forms.Timer intervalTimer;
        NotifyIcon intervalTray;
        int intervalRemaining;
        /// <summary>
        /// Copy of the newest interval frame, handed to a new document when the interval ends.
        /// </summary>
        Bitmap lastInterval;
        ComboBox pointPicker, pointPlacement;
        Button pointEdit, pointFromFrame, pointPlace, pointArrange;
        /// <summary>
        /// Set while RefreshReviewControls repopulates pointPicker, so its SelectedIndexChanged
        /// handler does not treat the rebuild as a user choice.
        /// </summary>
        bool refreshingPoints;
        Label editionLabel;
        /// <summary>
        /// Win32 hotkey registration; WM_HOTKEY messages for the registered id are handled in
        /// WndProc.
        /// </summary>
        [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr h, int id, uint modifiers, uint key);
        [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr h, int id);
        /// <summary>
        /// Last combination that registered successfully, kept so it can be restored if a new one
        /// fails.
        /// </summary>
        Keys registeredKey;
        uint registeredModifiers;
        NotifyIcon appTray;
        bool startInBackground;
        System.Windows.Forms.Timer licenseRenewalTimer;
        bool licenseRenewalBusy;
        /// <summary>
        /// License state seen at the previous lease check, used to react only when it flips.
        /// </summary>
        bool lastObservedLicenseState;

        /// <summary>
        /// Builds the controls first, then wires canvas callbacks, so every control the handlers
        /// touch already exists; the document, hotkey and optional hide happen in Shown.
        /// </summary>
        public MainForm(string path, bool background = false) {
            // Paired with ResumeLayout(true) at the end so the many control additions and the
            // scaling pass lay out once.
            SuspendLayout();
            initialPath = path;
            Text = "WELROFEN-Snipp"; Width = 1500; Height = 950; MinimumSize = new Size(1080, 680);
            StartPosition = FormStartPosition.CenterScreen; Font = Theme.Font(9); BackColor = Theme.Pale;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); KeyPreview = true; AllowDrop = true;
            BuildUi();
            // The canvas asks the form for text input, crops and review-point dialogs through
            // these delegates, keeping dialogs and undo handling in the form.
            canvas.AskText = (c, v) => TextDialog.Ask(this, c, v);
            canvas.CropRequested = Crop;
            canvas.ReviewRequested = AddReview;
            canvas.ReviewEditRequested = EditReview;
            canvas.Changed += (sender, arguments) => HandleCanvasChange();
            canvas.SelectionChanged += (s, arguments) => RefreshInspector();
            DragEnter += (s, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            // Only the first dropped file is opened; OpenPath still asks about unsaved changes
            // first.
            DragDrop += (s, e) => { var files = (string[])e.Data.GetData(DataFormats.FileDrop); if (files.Length > 0) OpenPath(files[0]); };
            // Opens the start-up path only when that file exists, otherwise shows an empty page; a
            // failed hotkey registration only sets a status message. Hide is posted with
            // BeginInvoke so it runs after Shown has finished rather than inside it.
            Shown += (s, arguments) => { if (!string.IsNullOrEmpty(initialPath) && System.IO.File.Exists(initialPath)) OpenPath(initialPath); else NewEmptyDocument(); if (!SetGlobalHotkey((Keys)AppSettings.Current.Hotkey, AppSettings.Current.Modifiers)) SetStatus("This shortcut is already in use. Choose another shortcut in Settings."); if (startInBackground) BeginInvoke(new Action(Hide)); };
            // Closing is refused during a capture or recording; a running interval is stopped
            // before the save prompt, and declining the prompt with Cancel keeps the form open.
            FormClosing += (s, e) => { if (captureBusy) e.Cancel = true; else { if (intervalTimer != null) EndInterval(); if (!SaveBeforeReplace()) e.Cancel = true; } };
            // Unregisters the hotkey while the handle still exists and releases the document and
            // interval tray icon.
            FormClosed += (s, arguments) => { UnregisterHotKey(Handle, HotkeyId); if (doc != null) doc.Dispose(); if (intervalTray != null) intervalTray.Dispose(); };
            InitializeCommercialUi(background);
            // Scaling runs after every control, including the commercial tray setup, has been
            // created, so all of them are scaled together.
            Theme.ScaleForm(this);
            ResumeLayout(true);
        }
        /// <summary>
        /// Creates the header, edit bar, status strip, tool column, inspector and workspace;
        /// BuildInspector must run before SelectTool at the end, which writes into toolTitle and
        /// toolHint.
        /// </summary>
        void BuildUi() {
            Panel header = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Theme.Navy };
            Label logo = new Label { Text = "WELROFEN", TextAlign = ContentAlignment.MiddleCenter, BackColor = Theme.Teal, ForeColor = Color.White, Font = Theme.Font(15, FontStyle.Bold), Size = new Size(42, 42), Location = new Point(22, 17) };
            header.Controls.Add(logo);
            Label title = Theme.Label("Nordhav Systems", 17, Color.White); title.Font = Theme.Font(17, FontStyle.Bold); title.Location = new Point(76, 12); header.Controls.Add(title);
            editionLabel = Theme.Label("Snipping tool · DEMO", 10, Color.FromArgb(154, 185, 203)); editionLabel.Location=new Point(78,44); header.Controls.Add(editionLabel);
            // Docked right so the command buttons stay at the right edge of the header while the
            // logo and titles keep fixed positions on the left.
            FlowLayoutPanel commands = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 790, Padding = new Padding(4,15,12,0), FlowDirection=FlowDirection.LeftToRight, WrapContents=false };
            commands.Controls.Add(Theme.Button("+  Nytt skjermbilde ▾", 175, (s,e)=>CaptureMenu().Show(Cursor.Position), true));
            commands.Controls.Add(Theme.Button("Åpne", 70, (s,e)=>Open()));
            commands.Controls.Add(Theme.Button("Lim inn", 78, (s,e)=>Paste()));
            commands.Controls.Add(Theme.Button("Bibliotek", 86, (s,e)=>ShowLibrary()));
            commands.Controls.Add(Theme.Button("Lagre prosjekt", 117, (s,e)=>SaveProject(false)));
            commands.Controls.Add(Theme.Button("Eksporter ▾", 116, (s,e)=>ExportMenu().Show(Cursor.Position)));
            header.Controls.Add(commands);

            Panel editBar = new Panel { Dock = DockStyle.Top, Height = 51, BackColor=Color.White, Padding=new Padding(16,5,16,5) };
            FlowLayoutPanel edits = new FlowLayoutPanel { Dock=DockStyle.Left, Width=750, WrapContents=false };
            undo = Theme.Button("↶ Angre", 83, (s,e)=>Undo(false)); redo = Theme.Button("↷ Gjenta", 86, (s,e)=>Undo(true));
            edits.Controls.Add(undo); edits.Controls.Add(redo); edits.Controls.Add(Theme.Button("Bilde ▾", 83, (s,e)=>ImageMenu().Show(Cursor.Position)));
            edits.Controls.Add(Theme.Button("Les tekst", 86, async (s,e)=>await Recognize(false))); edits.Controls.Add(Theme.Button("Skjul data", 86, async (s,e)=>await Recognize(true))); edits.Controls.Add(Theme.Button("Video", 70, (s,e)=>ShowRecorder()));
            edits.Controls.Add(Theme.Button("Settings ▾", 105, (s,e)=>SettingsMenu().Show(Cursor.Position)));
            editBar.Controls.Add(edits);
            FlowLayoutPanel view = new FlowLayoutPanel { Dock=DockStyle.Right, Width=230, Padding=new Padding(0,4,0,0), WrapContents=false };
            view.Controls.Add(Theme.Label("Visning", 9, Theme.Muted));
            // Index 0 is fit-to-window and indexes 1 to 7 map to the values array in ApplyZoom, so
            // both lists must change together.
            zoomBox.DropDownStyle=ComboBoxStyle.DropDownList; zoomBox.Width=95; zoomBox.Items.AddRange(new object[]{"Tilpass","25 %","50 %","75 %","100 %","125 %","150 %","200 %"}); zoomBox.SelectedIndex=0; zoomBox.SelectedIndexChanged += (s,e)=>ApplyZoom(); view.Controls.Add(zoomBox);
            editBar.Controls.Add(view);
            Panel statusPanel = new Panel { Dock=DockStyle.Bottom, Height=34, BackColor=Color.White, Padding=new Padding(14,8,14,0) };
            status.Dock=DockStyle.Fill; status.ForeColor=Theme.Muted; status.Text="Klar"; statusPanel.Controls.Add(status);
            dimensions.Dock=DockStyle.Right; dimensions.Width=190; dimensions.TextAlign=ContentAlignment.TopRight; dimensions.ForeColor=Theme.Muted; statusPanel.Controls.Add(dimensions);

            Panel toolPanel = new Panel { Dock=DockStyle.Left, Width=176, BackColor=Theme.Navy };
            Label toolLabel = Theme.Label("MERKEVERKTØY", 8, Color.FromArgb(139, 161, 179)); toolLabel.Location=new Point(16,18); toolPanel.Controls.Add(toolLabel);
            tools.Location=new Point(8,45); tools.Size=new Size(163,570); tools.Padding=new Padding(0); tools.WrapContents=true; toolPanel.Controls.Add(tools);
            // Each kind string is passed to canvas.Tool and is also the key in toolButtons and in
            // the hint table in SelectTool.
            AddTool("Select", "↖", "Velg / flytt"); AddTool("Review", "①", "Datapunkt");
            AddTool("Crop", "⌗", "Beskjær"); AddTool("Rectangle", "□", "Ramme"); AddTool("Ellipse", "○", "Ellipse");
            AddTool("Arrow","↗","Pil"); AddTool("Line","╱","Linje"); AddTool("Callout","▱","Forklaring");
            AddTool("Text","T","Tekst"); AddTool("Step","❶","Trinn"); AddTool("Highlight","▰","Markering");
            AddTool("Pen","✎","Penn"); AddTool("Stamp","✓","Stempel"); AddTool("Magnify","⊕","Forstørr");
            AddTool("Blur","▦","Pikseler"); AddTool("Redact","■","Skjul felt");
            Button help = new Button { Text = "?  Hjelp og hurtigtaster", ForeColor=Color.FromArgb(166,185,202), BackColor=Theme.Navy, FlatStyle=FlatStyle.Flat, Dock=DockStyle.Bottom, Height=48 };
            help.FlatAppearance.BorderSize=0; help.Click += (s,e)=>ShowHelp(); toolPanel.Controls.Add(help);

            inspector.Dock=DockStyle.Right; inspector.Width=266; inspector.BackColor=Color.White; inspector.AutoScroll=true;
            BuildInspector();
            workspace.Dock=DockStyle.Fill; workspace.BackColor=Color.FromArgb(225,232,239); workspace.AutoScroll=true;
            canvas.Location = new Point(32, 64); workspace.Controls.Add(canvas);
            documentTitle.Text = ""; documentTitle.ForeColor=Theme.Muted; documentTitle.Font=Theme.Font(10); documentTitle.AutoSize=true; documentTitle.Location=new Point(32,24); workspace.Controls.Add(documentTitle);

            // Only fit mode depends on the workspace size, so fixed zoom levels ignore resizes.
            workspace.Resize += (s,e)=>{ if(zoomBox.SelectedIndex==0) ApplyZoom(); };
            // WinForms docks controls in reverse order of addition, so the header, added last,
            // claims the top edge first, and the workspace, added first, fills whatever space
            // remains.
            Controls.Add(workspace); Controls.Add(inspector); Controls.Add(toolPanel); Controls.Add(statusPanel); Controls.Add(editBar); Controls.Add(header);
            SelectTool("Select");
        }
        /// <summary>
        /// Button text is the symbol, a line break and the label; SelectTool relies on that layout,
        /// and a repeated kind would make Dictionary.Add throw.
        /// </summary>
        void AddTool(string kind, string symbol, string label) {
            Button b = new Button { Text = symbol + "\n" + label, Size = new Size(74,65), Margin=new Padding(3,2,3,2), FlatStyle=FlatStyle.Flat, BackColor=Theme.Navy, ForeColor=Color.FromArgb(199,214,226), Font=Theme.Font(10), Cursor=Cursors.Hand };
            b.FlatAppearance.BorderSize=0; if(kind=="Review") b.Font=Theme.Font(9); b.Click += (s,e)=>SelectTool(kind); toolButtons.Add(kind,b); tools.Controls.Add(b);
        }
        /// <summary>
        /// Switches the canvas tool, clears the selection, highlights the matching button and
        /// updates the inspector title and hint.
        /// </summary>
        void SelectTool(string kind) {
            canvas.Tool = kind; canvas.Selected=null;
            foreach (var kv in toolButtons) { kv.Value.BackColor = kv.Key==kind ? Color.FromArgb(0,91,88) : Theme.Navy; kv.Value.ForeColor = kv.Key==kind ? Color.White : Color.FromArgb(199,214,226); }
            // The title is the part after the line break, e.g. "↖\nVelg / flytt" gives "Velg /
            // flytt"; a kind without a button shows the kind itself.
            toolTitle.Text = toolButtons.ContainsKey(kind) ? toolButtons[kind].Text.Split('\n').Last() : kind;
            Dictionary<string,string> hints = new Dictionary<string,string>{
                {"Select", "Dra for å flytte. Dobbeltklikk tekst for å endre. Høyreklikk for å sette peker på en valgt forklaringsboks."},
                {"Crop", "Dra et rektangel over utsnittet du vil beholde. Ctrl+Z angrer beskjæringen."},
                {"Callout", "Klikk og skriv. Velg boksen med Velg / flytt, og høyreklikk der pekeren skal treffe."},
                {"Step", "Klikk for å sette neste nummer. Dobbeltklikk et nummer for å bruke bokstaver."},
                {"Magnify", "Dra rundt en detalj for 2× forstørrelse. Flytt sirkelen med Velg / flytt; høyreklikk for å endre kildepunkt."},
                {"Blur", "Dra over innhold som skal pikseleres. Bruk Skjul felt for heldekkende skjuling."},
                {"Redact", "Dra over innhold som skal skjules. Del PNG/PDF; .klipp beholder originalbildet."}};
            hints["Review"] = "Dra en firkant rundt datafeltet. Fyll inn nummer, overskrift og kommentar. Boksen og linjepunktene kan flyttes etterpå.";
            if (kind=="Select" && canvas.Selected!=null && canvas.Selected.Kind=="Review") hints["Select"] = "Dra hjørner, bokser, nummer og linjepunkter. Alt+dra flytter hele datapunktet. Dobbeltklikk redigerer teksten.";
            // Tools without their own hint, such as Rectangle or Pen, share the generic drawing
            // hint.
            toolHint.Text = hints.ContainsKey(kind) ? hints[kind] : "Dra på bildet for å tegne. Velg farge og stil nedenfor. Markeringene kan flyttes senere.";
            canvas.Invalidate(); RefreshReviewControls();
        }
        /// <summary>
        /// Places inspector controls at fixed pixel positions; BuildReviewInspector, called at the
        /// end, later pushes every control at y 169 or below down by 190 pixels.
        /// </summary>
        void BuildInspector() {
            int x=20;
            Label properties = Theme.Label("EGENSKAPER", 8, Theme.Muted); properties.Location=new Point(x,23); inspector.Controls.Add(properties);
            toolTitle.Location=new Point(x,49); toolTitle.AutoSize=true; toolTitle.Font=Theme.Font(16,FontStyle.Bold); toolTitle.ForeColor=Theme.Ink; inspector.Controls.Add(toolTitle);
            toolHint.Location=new Point(x,88); toolHint.Size=new Size(221,70); toolHint.Font=Theme.Font(9); toolHint.ForeColor=Theme.Muted; inspector.Controls.Add(toolHint);
            AddLabel(inspector,"Farge",x,169);
            Color[] colors = { Color.FromArgb(0,156,142), Color.FromArgb(236,84,75), Color.FromArgb(245,179,45), Color.FromArgb(68,119,220), Color.FromArgb(143,91,203), Theme.Ink };
            for(int i=0;i<colors.Length;i++) {
                // Copied into a local so each swatch's click handler keeps its own colour instead
                // of reading the array at a later index.
                var c=colors[i];
                var b=new Button { BackColor=c, FlatStyle=FlatStyle.Flat, Size=new Size(28,28), Location=new Point(x+i*34,194), Text="", AccessibleName="Farge "+c.Name };
                // Choosing a colour sets the default for new marks and applies it to the selected
                // mark through ApplyProperties.
                b.FlatAppearance.BorderSize=0; b.Click += (s,e)=>{ canvas.MarkColor=c; colorButton.BackColor=c; canvas.ApplyProperties(); }; inspector.Controls.Add(b);
            }
            colorButton=Theme.Button("Velg farge …", 214, (s,e)=>{ using(var dialog=new ColorDialog { Color=canvas.MarkColor, FullOpen=true }) if(UiDialogs.Show(dialog,this)==DialogResult.OK){canvas.MarkColor=dialog.Color;colorButton.BackColor=dialog.Color;canvas.ApplyProperties();}}); colorButton.Location=new Point(x,234); colorButton.BackColor=canvas.MarkColor; colorButton.ForeColor=Color.White; inspector.Controls.Add(colorButton);
            AddLabel(inspector,"Linjetykkelse",x,285); AddLabel(inspector,"Tekststørrelse",133,285);
            // Stroke 1 to 30 and font 8 to 150; RefreshInspector clamps mark values into these
            // ranges before assigning.
            strokeBox.SetBounds(x,309,94,29); strokeBox.Minimum=1; strokeBox.Maximum=30; strokeBox.Value=3;
            fontBox.SetBounds(133,309,101,29); fontBox.Minimum=8; fontBox.Maximum=150; fontBox.Value=22;
            // The canvas default is updated on every change, but ApplyProperties runs only for
            // user edits, not while RefreshInspector is loading the selected mark.
            strokeBox.ValueChanged += (s,e)=>{canvas.Stroke=(float)strokeBox.Value;if(!updating)canvas.ApplyProperties();};
            fontBox.ValueChanged += (s,e)=>{canvas.TextSize=(float)fontBox.Value;if(!updating)canvas.ApplyProperties();};
            inspector.Controls.Add(strokeBox); inspector.Controls.Add(fontBox);
            fillBox.Text="Fylt form"; fillBox.SetBounds(x,349,200,24); fillBox.CheckedChanged += (s,e)=>{canvas.Filled=fillBox.Checked;if(!updating)canvas.ApplyProperties();}; inspector.Controls.Add(fillBox);
            Button del=Theme.Button("Slett markering",214,(s,e)=>canvas.DeleteSelected()); del.Location=new Point(x,385); inspector.Controls.Add(del);
            Button forward=Theme.Button("Foran",102,(s,e)=>canvas.ChangeLayer(true)); forward.Location=new Point(x,429); inspector.Controls.Add(forward);
            Button back=Theme.Button("Bak",102,(s,e)=>canvas.ChangeLayer(false)); back.Location=new Point(132,429); inspector.Controls.Add(back);
            AddLabel(inspector,"PROSJEKT",x,491);
            // Title and tags are written straight into the document and marked dirty, except
            // during the programmatic loads done under the updating flag.
            titleBox.SetBounds(x,519,214,27); titleBox.TextChanged += (s,e)=>{if(!updating&&doc!=null){doc.Title=titleBox.Text;MarkDirty();}}; inspector.Controls.Add(titleBox);
            AddLabel(inspector,"Emneord · skill med komma",x,559);
            tagsBox.SetBounds(x,583,214,27); tagsBox.TextChanged += (s,e)=>{if(!updating&&doc!=null){doc.Tags=tagsBox.Text;MarkDirty();}}; inspector.Controls.Add(tagsBox);
            AddLabel(inspector,"SKJERMFANGST",x,639);
            cursorBox.Text="Ta med musepekeren"; cursorBox.Checked=true; cursorBox.SetBounds(x,667,220,24); inspector.Controls.Add(cursorBox);
            AddLabel(inspector,"Forsinkelse (sekunder)",x,705);
            // Extra seconds (0 to 30) that CaptureScreen waits before capturing.
            delayBox.SetBounds(x,731,100,27); delayBox.Maximum=30; inspector.Controls.Add(delayBox);
            Label info=Theme.Label("Ctrl+Shift+A tar et nytt utsnitt.\nAlt lagres lokalt på denne PC-en.",8,Theme.Muted); info.Location=new Point(x,781); info.Size=new Size(220,48); inspector.Controls.Add(info);
            BuildReviewInspector();
        }
        static void AddLabel(Control parent, string text, int x,int y){ Label l=Theme.Label(text,9,Theme.Muted); l.Location=new Point(x,y); parent.Controls.Add(l); }
        /// <summary>
        /// Copies the selected mark's colour, stroke, text size and fill into the canvas defaults
        /// and the inspector boxes under the updating guard. Values are clamped because
        /// NumericUpDown throws when Value is outside its range, e.g. a stroke of 45 shows as 30.
        /// </summary>
        void RefreshInspector() {
            updating=true; if(canvas.Selected!=null){ var m=canvas.Selected; canvas.MarkColor=Color.FromArgb(m.ColorArgb); canvas.Stroke=m.Stroke; canvas.TextSize=m.FontSize; canvas.Filled=m.Filled; colorButton.BackColor=canvas.MarkColor; strokeBox.Value=Math.Max(strokeBox.Minimum,Math.Min(strokeBox.Maximum,(decimal)m.Stroke)); fontBox.Value=Math.Max(fontBox.Minimum,Math.Min(fontBox.Maximum,(decimal)m.FontSize)); fillBox.Checked=m.Filled; } updating=false; RefreshReviewControls();
            if(canvas.Selected!=null && canvas.Selected.Kind=="Review") toolHint.Text="Dra hjørner, bokser, nummer og linjepunkter. Alt+dra flytter hele datapunktet. Dobbeltklikk åpner alle innstillinger.";
        }
        /// <summary>
        /// Shared finishing step after every edit: flags unsaved changes, bumps the revision,
        /// repaints and refreshes undo/redo buttons and review controls.
        /// </summary>
        void MarkDirty(){ dirty=true; revision++; RefreshTitle(); canvas.Invalidate(); undo.Enabled=doc!=null&&doc.CanUndo; redo.Enabled=doc!=null&&doc.CanRedo; RefreshReviewControls(); }
        /// <summary>
        /// Updates the workspace caption, the window title with the license mode and the pixel
        /// dimensions; an empty title shows the untitled text.
        /// </summary>
        void RefreshTitle(){ if(doc==null)return; documentTitle.Text=(string.IsNullOrWhiteSpace(doc.Title)?L.T("Untitled capture"):doc.Title)+(dirty?"  ·  "+L.T("Unsaved changes"):"  ·  "+L.T("Ready")); Text=(dirty?"* ":"")+doc.Title+" — WELROFEN-Snipp ["+L.T(LicenseManager.ModeLabel)+"]"; dimensions.Text=doc.Width+" × "+doc.Height+" px"; }
        void SetStatus(string text){status.Text=L.T(text);}
        /// <summary>
        /// Replaces the open document, disposing the old one. changed sets the initial dirty state:
        /// true for fresh captures or pasted images, false for loaded projects. externalPath is
        /// cleared here, so callers that need it set it afterwards.
        /// </summary>
        void SetDocument(SnipDocument next, bool changed) {
            if(doc!=null) doc.Dispose(); doc=next; revision++; externalPath=null; dirty=changed; canvas.SetDocument(doc); updating=true; titleBox.Text=doc.Title; tagsBox.Text=doc.Tags; updating=false; ApplyZoom(); RefreshTitle(); undo.Enabled=doc.CanUndo; redo.Enabled=doc.CanRedo; RefreshReviewControls();
        }
        /// <summary>
        /// Fit mode scales the image to the workspace minus margins, e.g. a 2240 × 1390 image in a
        /// 1200 × 800 workspace gives min(1120/2240, 695/1390) = 0.5. The result is kept between 5
        /// % and 100 %, so small images are never enlarged.
        /// </summary>
        void ApplyZoom() {
            if(doc==null)return;
            if(zoomBox.SelectedIndex<=0) canvas.Zoom=Math.Max(.05f,Math.Min(1,Math.Min((workspace.ClientSize.Width-80f)/doc.Width,(workspace.ClientSize.Height-105f)/doc.Height)));
            else { float[]values={.25f,.5f,.75f,1f,1.25f,1.5f,2f}; canvas.Zoom=values[zoomBox.SelectedIndex-1]; }
            // The scroll area is the canvas plus margins, so the canvas can always be scrolled
            // fully into view.
            canvas.ResizeCanvas(); workspace.AutoScrollMinSize=new Size(canvas.Width+64,canvas.Height+96); SetStatus("Visning "+Math.Round(canvas.Zoom*100)+" % · Dra og slipp bilder, eller lim inn med Ctrl+V");
        }
        /// <summary>
        /// Refreshes only when Undo or Redo reports a change; title and tags are reloaded under the
        /// updating guard so their handlers do not write back or add another change.
        /// </summary>
        void Undo(bool forward) { if(doc==null)return; if(forward?doc.Redo():doc.Undo()) { canvas.Selected=null; canvas.ResizeCanvas(); updating=true; titleBox.Text=doc.Title; tagsBox.Text=doc.Tags; updating=false; MarkDirty(); ApplyZoom(); } }
        /// <summary>
        /// Returns true when the caller may replace or close the document. Licensed users save the
        /// project; in the demo, Yes exports an image (and proceeds only if the export succeeds),
        /// No discards, and Cancel aborts.
        /// </summary>
        bool SaveBeforeReplace() { if(!dirty||doc==null)return true; if(LicenseManager.IsLicensed) return SaveProject(false); var r=UiMessage.Show(this,"The demo cannot save editable projects. Export a watermarked image before continuing?","Unsaved changes",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question); return r==DialogResult.No || (r==DialogResult.Yes && Export()); }
        /// <summary>
        /// Always writes the project to the library as &lt;Id&gt;.klipp and also to externalPath
        /// when one is set. Save As first asks for that path, and cancelling returns false.
        /// </summary>
        bool SaveProject(bool saveAs) {
            if(doc==null) return true;
            if(!RequireFeature(saveAs?"project-export":"project-save")) return false;
            try {
                if(saveAs) using(var d=new SaveFileDialog{Filter="WELROFEN-Snipp-prosjekt (*.klipp)|*.klipp",FileName=SafeName(doc.Title)+".klipp"}){if(UiDialogs.Show(d,this)!=DialogResult.OK)return false;externalPath=d.FileName;}
                Directory.CreateDirectory(ProjectStore.LibraryDirectory); ProjectStore.Save(doc,Path.Combine(ProjectStore.LibraryDirectory,doc.Id+".klipp")); if(externalPath!=null)ProjectStore.Save(doc,externalPath); dirty=false; RefreshTitle(); SetStatus("Prosjektet er lagret i biblioteket"+(externalPath!=null?" og "+externalPath:"")); return true;
            } catch(Exception ex){ Error("Kunne ikke lagre prosjektet",ex); return false; }
        }
        /// <summary>
        /// Replaces each character invalid in file names with '_', e.g. "Rapport: mai" becomes
        /// "Rapport_ mai"; a blank title falls back to a default name.
        /// </summary>
        static string SafeName(string title){foreach(char c in Path.GetInvalidFileNameChars()) title=title.Replace(c,'_'); return string.IsNullOrWhiteSpace(title)?"Skjermbilde":title;}
        void Open() { using(var d=new OpenFileDialog{Filter="Bilder og prosjekter|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.klipp|Alle filer|*.*"}) if(UiDialogs.Show(d,this)==DialogResult.OK) OpenPath(d.FileName); }
        /// <summary>
        /// Asks about unsaved changes first. .klipp files load as projects. Other files load as
        /// images, copied into a new Bitmap so the file handle is released when the using block
        /// disposes the original.
        /// </summary>
        void OpenPath(string path) {
            if(!SaveBeforeReplace())return;
            try {
                // externalPath is set after SetDocument because SetDocument clears it, so later
                // saves also go back to this file.
                if(Path.GetExtension(path).Equals(".klipp",StringComparison.OrdinalIgnoreCase)) { var d=ProjectStore.Load(path); SetDocument(d,false); externalPath=path; }
                else using(var image=new Bitmap(path)) { CheckSize(image.Width,image.Height); var d=new SnipDocument(); d.SetImage(new Bitmap(image)); d.Title=Path.GetFileNameWithoutExtension(path); SetDocument(d,true); }
                SetStatus("Åpnet "+Path.GetFileName(path));
            } catch(Exception ex){ Error("Kunne ikke åpne filen",ex); }
        }
        /// <summary>
        /// Rejects empty images, sides over 32767 and more than 60 million pixels in total, e.g.
        /// 10000 × 7000 fails on total size although both sides are allowed. Callers rely on the
        /// exception and catch it.
        /// </summary>
        static void CheckSize(int w,int h){ if(w<1||h<1||w>32767||h>32767||(long)w*h>60000000L) throw new InvalidOperationException("Bildet kan være opptil 32 767 piksler per side og 60 millioner piksler totalt."); }
        void Paste() {
            // Checks the clipboard before the save prompt, so the user is not asked to save for
            // nothing.
            if(!Clipboard.ContainsImage()){SetStatus("Utklippstavlen inneholder ikke et bilde.");return;}
            if(!SaveBeforeReplace())return;
            try { using(var image=Clipboard.GetImage()) { CheckSize(image.Width,image.Height); var d=new SnipDocument(); d.SetImage(new Bitmap(image)); d.Title="Innlimt bilde "+DateTime.Now.ToString("HH.mm"); SetDocument(d,true); } }
            catch(Exception ex){ Error("Kunne ikke lime inn",ex); }
        }
        /// <summary>
        /// Rebuilt on every click, so the window submenu lists the windows open at that moment.
        /// </summary>
        ContextMenuStrip CaptureMenu() {
            ContextMenuStrip m=new ContextMenuStrip(); m.Items.Add(L.T("Capture region") + "    " + AppSettings.HotkeyText((Keys)AppSettings.Current.Hotkey, AppSettings.Current.Modifiers), null, async (s,e)=>await CaptureScreen("region",null));
            m.Items.Add("Hele skjermen",null,async (s,e)=>await CaptureScreen("full",null));
            ToolStripMenuItem windows=new ToolStripMenuItem("Et programvindu");
            foreach(WindowChoice c in NativeCapture.GetWindows(Handle)) windows.DropDownItems.Add(c.Title,null,async (s,e)=>await CaptureScreen("window",c.Handle)); m.Items.Add(windows);
            // Width and height are limited to 1 to 12000 with 800 × 600 as the default; Cancel
            // returns null and nothing is captured.
            m.Items.Add("Nøyaktig størrelse …",null,async (s,e)=>{var n=NumberDialog.Ask(this,"Nøyaktig utsnitt",new[]{"Bredde (px)","Høyde (px)"},new[]{800,600},1,12000);if(n!=null)await CaptureScreen("exact",new Size(n[0],n[1]));});
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("Intervallfangst …",null,(s,e)=>StartInterval());
            m.Items.Add("Tomt lerret …",null,(s,e)=>NewBlank()); return L.Menu(m);
        }
        /// <summary>
        /// Refuses to start during another capture or an interval run, or when the user cancels the
        /// save prompt. The window is hidden and the code waits 350 ms plus the chosen delay so the
        /// editor is gone from the screen. A null image means the user cancelled, and the current
        /// document stays.
        /// </summary>
        async Task CaptureScreen(string mode,object option) {
            if(captureBusy||intervalTimer!=null||!SaveBeforeReplace())return;
            captureBusy=true;
            try {
                Hide(); await Task.Delay(350+(int)delayBox.Value*1000); Bitmap image=null;
                if(mode=="full")image=NativeCapture.CaptureDesktop(cursorBox.Checked);
                else if(mode=="window")image=NativeCapture.CaptureWindow((IntPtr)option,cursorBox.Checked);
                else image=NativeCapture.SelectRegion(cursorBox.Checked,mode=="exact"?(Size?)option:null);
                if(image!=null) { var d=new SnipDocument(); d.SetImage(image); d.Title="Skjermbilde "+DateTime.Now.ToString("dd.MM HH.mm.ss"); SetDocument(d,true); SetStatus("Skjermbildet er klart. Velg et verktøy for å merke det."); }
            }
            catch(Exception ex){ Error("Skjermfangsten feilet",ex); }
            finally { Show(); WindowState=FormWindowState.Normal; Activate(); captureBusy=false; }
        }
        /// <summary>
        /// Asks for the size before the save prompt; the size limits are checked before any bitmap
        /// is allocated.
        /// </summary>
        void NewBlank() { var n=NumberDialog.Ask(this,"Tomt lerret",new[]{"Bredde","Høyde"},new[]{1200,800},1,16000); if(n==null||!SaveBeforeReplace())return; try{CheckSize(n[0],n[1]); var image=new Bitmap(n[0],n[1]); using(var g=Graphics.FromImage(image)) g.Clear(Color.White); var d=new SnipDocument(); d.SetImage(image); d.Title="Nytt lerret"; SetDocument(d,true);}catch(Exception ex){Error("Kunne ikke lage lerret",ex);} }
        ContextMenuStrip ExportMenu() { return L.Menu(new ContextMenuStrip { Items={
            {"Lagre bilde / PDF …",null,(s,e)=>Export()},
            {"Kopier bilde til utklippstavlen",null,(s,e)=>{if(doc!=null)using(var image=RenderForExport()){Clipboard.SetImage(image);SetStatus("Bildet er kopiert. Lim det inn i Word, Teams eller e-post.");}}},
            {"Lagre redigerbart prosjekt som …",null,(s,e)=>SaveProject(true)},
            {"Lag veiledning av bilder …",null,(s,e)=>CreateGuide()}}}); }
        /// <summary>
        /// The extension picks the format: .pdf through ProjectStore, .jpg/.jpeg and .bmp by GDI+,
        /// anything else as PNG. Licensed users also get the project saved to the library. The
        /// method returns true only after a successful write.
        /// </summary>
        bool Export() { if(doc==null)return false; using(var d=new SaveFileDialog{Filter="PNG-bilde|*.png|JPEG-bilde|*.jpg|PDF-dokument|*.pdf|Bitmap|*.bmp",FileName=SafeName(doc.Title)+".png"}) if(UiDialogs.Show(d,this)==DialogResult.OK)try{using(var image=RenderForExport()){string ext=Path.GetExtension(d.FileName).ToLowerInvariant();if(ext==".pdf")ProjectStore.ExportPdf(image,d.FileName);else image.Save(d.FileName,ext==".jpg"||ext==".jpeg"?ImageFormat.Jpeg:ext==".bmp"?ImageFormat.Bmp:ImageFormat.Png);}if(LicenseManager.IsLicensed)SaveProject(false);SetStatus("Eksportert til "+d.FileName);return true;}catch(Exception ex){Error("Eksporten feilet",ex);} return false; }
        ContextMenuStrip ImageMenu() { return L.Menu(new ContextMenuStrip { Items={
            {"Utvid lerretet …",null,(s,e)=>ExtendCanvas()}, {"Endre størrelse …",null,(s,e)=>ResizeImage()},
            {"Roter 90° med klokken",null,(s,e)=>RotateImage()}, {"Fjern vannrett stripe …",null,(s,e)=>CutOut()},
            {"Sett sammen bilder …",null,(s,e)=>Combine()}, {"Legg på ramme …",null,(s,e)=>AddBorder()}}}); }
        /// <summary>
        /// Crops to the canvas-selected rectangle and shifts every mark by the region's origin so
        /// marks stay on the same pixels, e.g. cropping at (100, 50) moves a mark from (300, 200)
        /// to (200, 150).
        /// </summary>
        void Crop(Rectangle region) {
            if(doc==null)return; doc.SaveUndo(); var next=doc.Image.Clone(region,PixelFormat.Format32bppArgb); doc.SetImage(next);
            foreach(var m in doc.Marks) ReviewLayout.Translate(m,-region.X,-region.Y); canvas.Selected=null; ApplyZoom(); MarkDirty(); SetStatus("Bildet er beskåret. Ctrl+Z angrer.");
        }
        /// <summary>
        /// Adds white space to the right and bottom only; the original stays at (0, 0), so marks
        /// need no translation.
        /// </summary>
        void ExtendCanvas() { if(doc==null)return; var n=NumberDialog.Ask(this,"Utvid lerretet",new[]{"Ekstra plass til høyre (px)","Ekstra plass nederst (px)"},new[]{350,0},0,10000); if(n==null)return;
            // SaveUndo runs only after the new bitmap is built, so a size error leaves no empty
            // undo step.
            try { CheckSize(doc.Width+n[0],doc.Height+n[1]); var image=new Bitmap(doc.Width+n[0],doc.Height+n[1]); using(var g=Graphics.FromImage(image)){g.Clear(Color.White);g.DrawImageUnscaled(doc.Image,0,0);} doc.SaveUndo(); doc.SetImage(image); ApplyZoom(); MarkDirty();}catch(Exception ex){Error("Kunne ikke utvide lerretet",ex);} }
        void ResizeImage() { if(doc==null)return; var n=NumberDialog.Ask(this,"Endre bildestørrelse",new[]{"Bredde (px)","Høyde (px)"},new[]{doc.Width,doc.Height},1,16000); if(n==null)return;
            // Marks are scaled by the same factors as the pixels, e.g. 1600 → 800 wide gives sx =
            // 0.5.
            try { CheckSize(n[0],n[1]); float sx=(float)n[0]/doc.Width,sy=(float)n[1]/doc.Height; var image=new Bitmap(n[0],n[1]); using(var g=Graphics.FromImage(image)){g.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;g.DrawImage(doc.Image,new Rectangle(0,0,image.Width,image.Height));} doc.SaveUndo(); doc.SetImage(image); foreach(var m in doc.Marks) ReviewLayout.Scale(m,sx,sy); ApplyZoom(); MarkDirty();}catch(Exception ex){Error("Kunne ikke endre størrelse",ex);} }
        /// <summary>
        /// Rotation flattens the marks into the pixels and clears them, because mark coordinates
        /// are not rotated; undo restores the editable marks.
        /// </summary>
        void RotateImage() { if(doc==null)return; doc.SaveUndo(); Bitmap bitmap=doc.Render(); bitmap.RotateFlip(RotateFlipType.Rotate90FlipNone);doc.Marks.Clear();doc.SetImage(bitmap);
            canvas.Selected=null;ApplyZoom();MarkDirty();SetStatus("Hele bildet er rotert. Markeringene er slått sammen med bildet. Ctrl+Z gjenoppretter dem."); }
        /// <summary>
        /// Needs at least 3 rows. Defaults for a 900 px image: start 300, height 112.
        /// </summary>
        void CutOut() { if(doc==null||doc.Height<3)return; var n=NumberDialog.Ask(this,"Fjern vannrett stripe",new[]{"Start fra toppen (px)","Høyde på stripen (px)"},new[]{doc.Height/3,Math.Max(1,doc.Height/8)},0,doc.Height-1); if(n==null)return;
            // Rejects strips that reach past the bottom before any undo step is saved.
            int y=n[0],h=n[1]; if(h<=0||y+h>doc.Height){SetStatus("Stripen må ligge innenfor bildet.");return;} doc.SaveUndo();
            // Copies the rows above the strip unchanged and moves the rows below it up, e.g. y =
            // 300, h = 112 on 900 rows keeps rows 0–299 and moves rows 412–899 to start at 300,
            // giving 788 rows. Marks are flattened and cleared as in rotation.
            using(var original=doc.Render()){var next=new Bitmap(original.Width,original.Height-h);using(var g=Graphics.FromImage(next)){if(y>0)g.DrawImage(original,new Rectangle(0,0,next.Width,y),new Rectangle(0,0,next.Width,y),GraphicsUnit.Pixel);if(y+h<original.Height)g.DrawImage(original,new Rectangle(0,y,next.Width,original.Height-y-h),new Rectangle(0,y+h,next.Width,original.Height-y-h),GraphicsUnit.Pixel);}doc.Marks.Clear();doc.SetImage(next);}
            canvas.Selected=null;ApplyZoom();MarkDirty();SetStatus("Stripen er fjernet og markeringene slått sammen. Ctrl+Z angrer."); }
        /// <summary>
        /// Places the flattened current image and the chosen files side by side with 24 px gaps on
        /// a white background as tall as the tallest part, e.g. widths 800 and 600 give 800 + 600 +
        /// 24 = 1424.
        /// </summary>
        void Combine() { if(doc==null)return; using(var d=new OpenFileDialog{Title="Velg bilder som skal legges til høyre",Filter="Bilder|*.png;*.jpg;*.jpeg;*.bmp",Multiselect=true}) { if(UiDialogs.Show(d,this)!=DialogResult.OK)return;
            var parts=new List<Bitmap>(); try { parts.Add(doc.Render()); foreach(string f in d.FileNames)using(var img=new Bitmap(f))parts.Add(new Bitmap(img));
                int w=parts.Sum(b=>b.Width)+24*(parts.Count-1),h=parts.Max(b=>b.Height);CheckSize(w,h);var image=new Bitmap(w,h);using(var g=Graphics.FromImage(image)){g.Clear(Color.White);int x=0;foreach(var p in parts){g.DrawImageUnscaled(p,x,0);x+=p.Width+24;}}
                doc.SaveUndo();doc.Marks.Clear();doc.SetImage(image);canvas.Selected=null;ApplyZoom();MarkDirty();SetStatus("Bildene er satt sammen. Ctrl+Z gjenoppretter de redigerbare markeringene.");
            }catch(Exception ex){Error("Kunne ikke kombinere bilder",ex);} finally{foreach(var p in parts)p.Dispose();}
            }
        }
        /// <summary>
        /// Adds the border as an editable rectangle mark inset by half the stroke, so the centred
        /// pen reaches exactly to the edge, e.g. width 8 draws at (4, 4) with size W−8 × H−8.
        /// </summary>
        void AddBorder() { if(doc==null)return; var n=NumberDialog.Ask(this,"Legg på ramme",new[]{"Rammebredde (px)"},new[]{8},1,100); if(n==null)return; doc.SaveUndo(); var color=canvas.MarkColor; doc.Marks.Add(new Mark{Kind="Rectangle",X=n[0]/2f,Y=n[0]/2f,W=doc.Width-n[0],H=doc.Height-n[0],Stroke=n[0],ColorArgb=color.ToArgb()});MarkDirty(); }
        /// <summary>
        /// Captures the document and revision before awaiting OCR and discards the result if either
        /// changed, so text or redaction boxes never land on a different image.
        /// </summary>
        async Task Recognize(bool redact) {
            if(!RequireFeature(redact?"redaction":"ocr")) return;
            if(doc==null||ocrBusy) return; ocrBusy=true; var ownerDocument=doc; int ownerRevision=revision; SetStatus("Leser tekst med Windows OCR …"); UseWaitCursor=true;
            try {
                // OCR runs on the rendered image, so text drawn as marks is read as well.
                OcrResult result; using(Bitmap bitmap=doc.Render()) result=await OcrService.RecognizeAsync(bitmap);
                // The form may have closed while OCR ran.
                if(IsDisposed) return;
                if(!ReferenceEquals(doc,ownerDocument) || revision!=ownerRevision) { SetStatus("Bildet ble endret mens tekstgjenkjenning pågikk. Prøv igjen."); return; }
                if(!redact) using(Form preview=new Form{Text="Gjenkjent tekst · kontroller resultatet",Size=new Size(720,540),StartPosition=FormStartPosition.CenterParent})
                { var text=new TextBox{Multiline=true,ScrollBars=ScrollBars.Both,Dock=DockStyle.Fill,Font=Theme.Font(11),Text=result.Text}; var copy=Theme.Button("Kopier teksten",150,(s,e)=>Clipboard.SetText(text.Text.Length>0?text.Text:" ")); copy.Dock=DockStyle.Bottom; preview.Controls.Add(text);preview.Controls.Add(copy);preview.ShowDialog(this);}
                else {
                    var regions=RedactionDetector.FindSensitiveBounds(result.Words);
                    // Finding nothing returns before SaveUndo, so no empty undo step is created.
                    if(regions.Count==0){SetStatus("Ingen e-postadresser, telefonnumre eller IP-adresser ble funnet. Skjul eventuelt manuelt.");return;}
                    // One undo step covers all boxes; each is enlarged 4 px left and right and 3
                    // px top and bottom, e.g. 100 × 20 becomes 108 × 26.
                    doc.SaveUndo(); foreach(var found in regions){var bounds=found;bounds.Inflate(4,3);doc.Marks.Add(new Mark{Kind="Redact",X=bounds.X,Y=bounds.Y,W=bounds.Width,H=bounds.Height,ColorArgb=Color.Black.ToArgb()});}
                    MarkDirty(); SetStatus(regions.Count+" mulige opplysninger er skjult. Kontroller bildet og del PNG/PDF; .klipp beholder originalen.");
                }
            } catch(Exception ex){ if(!IsDisposed) Error("Tekstgjenkjenning er ikke tilgjengelig",ex); }
            finally { ocrBusy=false; if(!IsDisposed) UseWaitCursor=false; }
        }
        /// <summary>
        /// Requires the library feature and lets the user handle unsaved work before the library
        /// opens.
        /// </summary>
        void ShowLibrary() { if(!RequireFeature("library")||!SaveBeforeReplace())return; using(var d=new LibraryForm()) if(d.ShowDialog(this)==DialogResult.OK&&d.SelectedPath!=null)OpenPath(d.SelectedPath); }
        /// <summary>
        /// Marked busy while recording so captures, intervals and closing are refused until the
        /// recorder finishes.
        /// </summary>
        async void ShowRecorder() { if(captureBusy||intervalTimer!=null)return; captureBusy=true; try { using(RecorderForm recorder=new RecorderForm(this)) await recorder.Begin(); } finally { captureBusy=false; } }
        /// <summary>
        /// Captures the full screen on a timer, saving each frame straight to the library without
        /// replacing the open document; the editor hides and a tray icon allows stopping.
        /// </summary>
        void StartInterval() {
            if(!RequireFeature("interval")) return;
            if(captureBusy||intervalTimer!=null||!SaveBeforeReplace())return;
            var n=NumberDialog.Ask(this,"Intervallfangst av hele skjermen",new[]{"Sekunder mellom hvert bilde","Antall bilder"},new[]{10,6},1,3600);
            if(n==null)return;
            // The count is capped at 500 frames; the seconds come from the dialog range 1 to 3600.
            intervalRemaining=Math.Min(n[1],500);
            intervalTimer=new System.Windows.Forms.Timer{Interval=n[0]*1000};
            // Each tick stops the run if the license is no longer active, otherwise saves a new
            // library project, keeps a copy of the frame, and stops after the last frame. Any
            // capture or save error ends the run before the error is shown.
            intervalTimer.Tick += (s,e)=>{ if(!LicenseManager.IsLicensed){EndInterval();return;} try { using(var image=NativeCapture.CaptureDesktop(cursorBox.Checked)) { var d=new SnipDocument(); d.SetImage(new Bitmap(image)); d.Title="Intervall "+DateTime.Now.ToString("dd.MM HH.mm.ss"); d.Tags="Intervall"; Directory.CreateDirectory(ProjectStore.LibraryDirectory); ProjectStore.Save(d,Path.Combine(ProjectStore.LibraryDirectory,d.Id+".klipp")); d.Dispose(); if(lastInterval!=null) lastInterval.Dispose(); lastInterval=new Bitmap(image);} intervalRemaining--; intervalTray.Text="WELROFEN-Snipp · "+intervalRemaining+" bilder gjenstår"; if(intervalRemaining<=0) EndInterval(); }
                catch(Exception ex){EndInterval();Error("Intervallfangsten stoppet",ex);} };
            intervalTray=new NotifyIcon{Icon=Icon,Visible=true,Text="WELROFEN-Snipp · intervallfangst"}; intervalTray.DoubleClick += (s,e)=>EndInterval();
            ContextMenuStrip menu=new ContextMenuStrip(); menu.Items.Add("Stopp intervallfangst",null,(s,e)=>EndInterval()); intervalTray.ContextMenuStrip=menu; Hide(); intervalTimer.Start(); }
        /// <summary>
        /// Can be called more than once: it stops and releases only what still exists, then shows
        /// the editor again.
        /// </summary>
        void EndInterval() {
            if(intervalTimer!=null) { intervalTimer.Stop(); intervalTimer.Dispose(); intervalTimer=null; } if(intervalTray!=null) { intervalTray.Visible=false; intervalTray.Dispose(); intervalTray=null; } Show(); Activate();
            // The last frame is opened as not dirty because it is already saved in the library;
            // lastInterval is nulled because the document now owns that bitmap.
            if(lastInterval!=null) { var d=new SnipDocument(); d.SetImage(lastInterval); lastInterval=null; d.Title="Siste intervallbilde"; SetDocument(d,false); }
            SetStatus("Intervallfangsten er avsluttet. Bildene ligger i biblioteket."); }
        /// <summary>
        /// Builds a single 1200 px wide guide image: a 140 px title band, then for each picture a
        /// 100 px numbered step line, the picture scaled down to at most 1072 px wide, and a 40 px
        /// gap.
        /// </summary>
        void CreateGuide() {
            using(var d=new OpenFileDialog{Title="Velg bilder i rekkefølge til veiledningen",Filter="Bilder|*.png;*.jpg;*.jpeg;*.bmp",Multiselect=true}) {
                if(UiDialogs.Show(d,this)!=DialogResult.OK)return; string title=TextDialog.Ask(this,"Tittel på veiledningen","Arbeidsveiledning");if(title==null||!SaveBeforeReplace())return;
                var images=new List<Bitmap>(); var steps=new List<string>();
                try {
                    // Cancelling any step text abandons the guide without changing the document;
                    // finally still disposes the loaded images.
                    foreach(string file in d.FileNames) { using(var source=new Bitmap(file)) images.Add(new Bitmap(source)); string step=TextDialog.Ask(this,"Trinn "+images.Count+" · "+Path.GetFileName(file),Path.GetFileNameWithoutExtension(file)); if(step==null)return; steps.Add(step); }
                    // Height uses the same scaling as drawing, e.g. a 2144 × 1000 picture has k =
                    // 0.5 and adds 100 + 500 + 40 = 640 px.
                    int height=140;foreach(var i in images){float k=Math.Min(1,1072f/i.Width);height+=100+(int)(i.Height*k)+40;} CheckSize(1200,height);
                    var image=new Bitmap(1200,height);using(var g=Graphics.FromImage(image)){g.Clear(Color.White);g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;using(var f=Theme.Font(28,FontStyle.Bold))using(var ink=new SolidBrush(Theme.Ink))g.DrawString(title,f,ink,64,42);int y=140;
                        // Draws the numbered badge, wraps the step text in a 1012 × 80 box, then
                        // draws the scaled picture below it.
                        for(int i=0;i<images.Count;i++){using(var badge=new SolidBrush(Theme.Teal))g.FillEllipse(badge,64,y,42,42);using(var f=Theme.Font(15,FontStyle.Bold))g.DrawString((i+1).ToString(),f,Brushes.White,76,y+7);using(var f=Theme.Font(15))using(var ink=new SolidBrush(Theme.Ink))g.DrawString(steps[i],f,ink,new RectangleF(124,y,1012,80));y+=100;float k=Math.Min(1,1072f/images[i].Width);int h=(int)(images[i].Height*k);g.DrawImage(images[i],new Rectangle(64,y,(int)(images[i].Width*k),h));y+=h+40;}}
                    var output=new SnipDocument();output.SetImage(image);output.Title=title;output.Tags="Veiledning";SetDocument(output,true);SetStatus("Veiledningen er klar. Eksporter til PDF eller PNG.");
                }catch(Exception ex){Error("Kunne ikke lage veiledningen",ex);}finally{foreach(var i in images)i.Dispose();}
            }
        }
        void ShowHelp() { UiMessage.Show(this,"WELROFEN-Snipp\n\nCtrl+Shift+A  Nytt skjermutsnitt (også utenfor programmet)\nCtrl+O  Åpne bilde eller prosjekt\nCtrl+V  Lim inn bilde\nCtrl+S  Lagre i bibliotek\nCtrl+Shift+S  Lagre prosjekt som fil\nCtrl+E  Eksporter bilde/PDF\nCtrl+Z / Ctrl+Y  Angre / gjenta\nDelete  Slett valgt markering\nEscape  Opphev valg / avbryt skjermfangst\n\nVelg / flytt: dra markeringer. Dobbeltklikk tekst for å redigere.\nBilde > Utvid lerretet gir plass til forklaringer.\nProsjekter lagres lokalt som .klipp med redigerbare objekter.\n\nWindows OCR bruker installerte gjenkjenningsspråk.\nSkjul data er et hjelpemiddel; kontroller resultatet.\nVideo lagres som MJPEG AVI uten lyd.\n\nDette er et selvstendig program. SNAGX, avansert rullefangst,\nKI-redigering og skyintegrasjoner inngår ikke. Se README.md.","Hjelp · WELROFEN-Snipp",MessageBoxButtons.OK,MessageBoxIcon.Information); }
        void Error(string message,Exception ex){SetStatus(message+": "+ex.Message);UiMessage.Show(this,ex.Message,message,MessageBoxButtons.OK,MessageBoxIcon.Warning);}
        /// <summary>
        /// The hotkey id must match between RegisterHotKey, UnregisterHotKey and the WndProc check.
        /// </summary>
        const int HotkeyId = 1; const int WmHotkey = 0x0312;
        /// <summary>
        /// Lets WndProc start an async capture without awaiting it.
        /// </summary>
        async void HotkeyCapture() { await CaptureScreen("region",null); }
        /// <summary>
        /// Cycled by the count of existing review points when a point is not created from a frame.
        /// </summary>
        static readonly Color[] ReviewColors = new Color[] { Color.FromArgb(0,128,255), Color.FromArgb(255,118,0), Color.FromArgb(139,44,230), Color.FromArgb(0,175,171) };
        /// <summary>
        /// ToString supplies the text shown in the point picker, with a default label when the
        /// title is blank.
        /// </summary>
        sealed class ReviewChoice { public Mark Mark; public override string ToString() { return Mark.Review.Number + " · " + (string.IsNullOrWhiteSpace(Mark.Review.Title) ? "Kommentar" : Mark.Review.Title); } }
        protected override void WndProc(ref Message m) {
            // Pressing the hotkey during interval capture stops the run instead of taking a region
            // capture.
            if (m.Msg==WmHotkey && m.WParam.ToInt32()==HotkeyId) { if(intervalTimer!=null) EndInterval(); else HotkeyCapture(); return; }
            base.WndProc(ref m);
        }
        protected override bool ProcessCmdKey(ref Message msg,Keys keyData) {
            // Save, Save As, Open and Export work everywhere; paste, undo, redo, delete and Escape
            // are left to text fields and the inspector while they have focus.
            bool isEditingText=ActiveControl is TextBoxBase || ActiveControl is NumericUpDown || inspector.ContainsFocus;
            if(keyData==(Keys.Control | Keys.S)) { SaveProject(false); return true; }
            if(keyData==(Keys.Control | Keys.Shift | Keys.S)) { SaveProject(true); return true; }
            if(keyData==(Keys.Control | Keys.O)) { Open(); return true; }
            if(keyData==(Keys.Control | Keys.E)) { Export(); return true; }
            if(!isEditingText) {
            if(keyData==(Keys.Control | Keys.V)) { Paste(); return true; }
            if(keyData==(Keys.Control | Keys.Z)) { Undo(false); return true; }
            if(keyData==(Keys.Control | Keys.Y)) { Undo(true); return true; }
            if(keyData==Keys.Delete) { canvas.DeleteSelected(); return true; }
            // Escape cancels a drag in progress, clears the selection and returns to the select
            // tool.
            if(keyData==Keys.Escape) { canvas.CancelInteraction(); canvas.Selected=null; SelectTool("Select"); return true; } }
            return base.ProcessCmdKey(ref msg,keyData);
        }
        /// <summary>
        /// Makes room for the review panel by moving every inspector control at or below y 169 down
        /// 190 px. It must run before the panel is added, otherwise the panel at y 169 would be
        /// moved too.
        /// </summary>
        void BuildReviewInspector() {
            foreach(Control c in inspector.Controls) if(c.Top>=169) c.Top+=190;
            Panel panel=new Panel{Location=new Point(20,169),Size=new Size(220,188),BackColor=Color.White};
            Label title=Theme.Label("DATAPUNKTER",8,Theme.Muted); title.Location=Point.Empty; panel.Controls.Add(title);
            pointPicker=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Location=new Point(0,23),Width=214,AccessibleName="Velg datapunkt"};
            // SelectTool clears the selection, so the review is selected afterwards.
            pointPicker.SelectedIndexChanged += (s,e) => { if(refreshingPoints)return; var choice=pointPicker.SelectedItem as ReviewChoice; if(choice!=null){SelectTool("Select");canvas.SelectReview(choice.Mark);SetStatus("Datapunkt "+choice.Mark.Review.Number+": dra delene eller dobbeltklikk for å redigere.");} };
            panel.Controls.Add(pointPicker);
            pointEdit=Theme.Button("Rediger punkt",106,(s,e)=>{if(canvas.Selected!=null&&canvas.Selected.Kind=="Review")EditReview(canvas.Selected);}); pointEdit.Location=new Point(0,61); panel.Controls.Add(pointEdit);
            // Converts the selected rectangle into a review point that targets the same area and
            // takes its colour.
            pointFromFrame=Theme.Button("Fra ramme",100,(s,e)=>{if(canvas.Selected!=null&&canvas.Selected.Kind=="Rectangle")AddReview(canvas.Selected.TargetBounds,canvas.Selected);}); pointFromFrame.Location=new Point(114,61); panel.Controls.Add(pointFromFrame);
            // Item order must match the sides array in PlaceSelectedReview.
            pointPlacement=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Location=new Point(0,109),Width=132,AccessibleName="Kommentarplassering"}; pointPlacement.Items.AddRange(new object[]{"Til høyre","Til venstre","Over","Under"}); pointPlacement.SelectedIndex=0; panel.Controls.Add(pointPlacement);
            pointPlace=Theme.Button("Plasser",74,(s,e)=>PlaceSelectedReview()); pointPlace.Location=new Point(140,103); panel.Controls.Add(pointPlace);
            pointArrange=Theme.Button("Ordne kommentarbokser",214,(s,e)=>ArrangeReviews()); pointArrange.Location=new Point(0,147); panel.Controls.Add(pointArrange);
            inspector.Controls.Add(panel); RefreshReviewControls();
        }
        /// <summary>
        /// Review marks in document order, skipping any without review data.
        /// </summary>
        List<Mark> Reviews() { return doc==null ? new List<Mark>() : doc.Marks.Where(m=>m.Kind=="Review" && m.Review!=null).ToList(); }
        /// <summary>
        /// After a canvas edit to a review point, the comment is refitted and the canvas grown if
        /// needed. If that throws, for example from the size limit, doc.Undo rolls back before the
        /// error is shown.
        /// </summary>
        void HandleCanvasChange() {
            if(canvas.Selected!=null && canvas.Selected.Kind=="Review") {
                try { ReviewLayout.FitComment(canvas.Selected); EnsureReviewRoom(canvas.Selected); ApplyZoom(); }
                catch(Exception ex) { doc.Undo(); canvas.Selected=null; ApplyZoom(); Error("Kunne ikke tilpasse datapunktet", ex); }
            }
            MarkDirty();
        }
        /// <summary>
        /// Rebuilds the picker with a placeholder at index 0, so review i is at index i + 1, e.g.
        /// the third review selected gives index 3. Edit and Place need a selected review; From
        /// frame needs a selected rectangle.
        /// </summary>
        void RefreshReviewControls() {
            // Does nothing until BuildReviewInspector has created the picker.
            if(pointPicker==null) return;
            refreshingPoints=true;
            try {
                Mark selected=canvas.Selected; pointPicker.Items.Clear(); var reviews=Reviews();
                if(reviews.Count>0) pointPicker.Items.Add("Velg datapunkt ("+reviews.Count+")");
                foreach(var mark in reviews) pointPicker.Items.Add(new ReviewChoice{Mark=mark});
                int index=reviews.IndexOf(selected); if(reviews.Count>0) pointPicker.SelectedIndex=index>=0?index+1:0; if(reviews.Count==0) { pointPicker.Items.Add("Ingen datapunkter ennå"); pointPicker.SelectedIndex=0; }
                pointPicker.Enabled=reviews.Count>0;
                bool review=selected!=null&&selected.Kind=="Review"&&selected.Review!=null; pointEdit.Enabled=pointPlace.Enabled=review;
                pointFromFrame.Enabled=selected!=null&&selected.Kind=="Rectangle"; pointArrange.Enabled=reviews.Count>0;
            } finally { refreshingPoints=false; }
        }
        void AddReview(RectangleF target) { AddReview(target,null); }
        /// <summary>
        /// Creates a numbered review point. The demo allows at most 3. The number is one more than
        /// the highest numeric number below 100000, e.g. "1", "4" and "x" give 5. SaveUndo runs
        /// only after the dialog is confirmed, so cancelling leaves no undo step.
        /// </summary>
        void AddReview(RectangleF target,Mark frame) {
            if(doc==null)return; var existing=Reviews(); int number=1;
            if(!LicenseManager.IsLicensed && existing.Count>=3){UiMessage.Show(this,"The demo allows up to 3 review points per image. Activate a license for unlimited review points.","Demo limit");return;}
            int parsed; foreach(var old in existing) if(int.TryParse(old.Review.Number,out parsed)&&parsed>=number&&parsed<100000)number=parsed+1;
            Color color=frame==null?ReviewColors[existing.Count%ReviewColors.Length]:Color.FromArgb(frame.ColorArgb);
            Mark mark=ReviewLayout.Create(target,number.ToString(),"","",color,canvas.TextSize,canvas.Stroke,"right");
            // A fixed 420 px box width is set before FitComment sizes the rest of the comment.
            mark.Review.BoxW=420; ReviewLayout.FitComment(mark);
            ReviewEditResult edited=ReviewDialog.Edit(this,mark,true); if(edited==null)return;
            Mark result=edited.Mark;
            ApplyReviewPlacement(result,edited.Placement,edited.OutsideImage,existing);
            doc.SaveUndo();
            try {
                // A converted frame is replaced by the new review point inside the same undo step.
                if(frame!=null) doc.Marks.Remove(frame);
                doc.Marks.Add(result); EnsureReviewRoom(result);
                SelectTool("Select"); canvas.SelectReview(result); ApplyZoom(); MarkDirty();
                SetStatus("Datapunkt "+result.Review.Number+" er opprettet. Dra bokser, nummer og linjepunkter. Alt+dra flytter hele punktet.");
            } catch(Exception ex) { doc.Undo(); canvas.Selected=null; ApplyZoom(); RefreshReviewControls(); Error("Kunne ikke opprette datapunktet",ex); }
        }
        /// <summary>
        /// The slot is found before the dialog, and the edited copy goes back into the same slot so
        /// the layer order is kept; placement ignores the point being edited.
        /// </summary>
        void EditReview(Mark original) {
            if(doc==null||original.Review==null)return; int index=doc.Marks.IndexOf(original); if(index<0)return;
            ReviewEditResult edited=ReviewDialog.Edit(this,original,false); if(edited==null)return;
            ApplyReviewPlacement(edited.Mark,edited.Placement,edited.OutsideImage,Reviews().Where(m=>!ReferenceEquals(m,original)).ToList());
            doc.SaveUndo();
            try { doc.Marks[index]=edited.Mark; EnsureReviewRoom(edited.Mark); canvas.SelectReview(edited.Mark); ApplyZoom(); MarkDirty(); SetStatus("Datapunkt "+edited.Mark.Review.Number+" er oppdatert."); }
            catch(Exception ex) { doc.Undo(); canvas.Selected=null; ApplyZoom(); RefreshReviewControls(); Error("Kunne ikke oppdatere datapunktet",ex); }
        }
        /// <summary>
        /// A null side keeps the current layout. Without the margin option the comment is just
        /// placed beside its target. With it, the box moves into a column outside the image and
        /// slides down past boxes it would overlap, keeping 24 px gaps.
        /// </summary>
        void ApplyReviewPlacement(Mark mark,string side,bool margin,List<Mark> existing) {
            if(side==null)return; ReviewLayout.PlaceComment(mark,side); if(!margin)return;
            ReviewPointData data=mark.Review;
            if(side=="right") {
                // Boxes more than 35 px right of their own target count as already in the right
                // margin; their leftmost x becomes the column, otherwise the column starts 60 px
                // right of the image.
                var placed=existing.Where(m=>m.Review.BoxX>m.TargetBounds.Right+35).ToList();
                float x=placed.Count>0?placed.Min(m=>m.Review.BoxX):doc.Width+60;
                float y=Math.Max(35,data.BoxY);
                // Checked in vertical order so each push can cascade, e.g. an existing box from y
                // 100 to 300 pushes a new 150 px box at y 250 down to 324.
                foreach(var m in placed.OrderBy(m=>m.Review.BoxY))
                    if(y<m.Review.Bounds.Bottom+24 && y+data.BoxH>m.Review.BoxY-24) y=m.Review.Bounds.Bottom+24;
                ReviewLayout.TranslateComment(mark,x-data.BoxX,y-data.BoxY);
            } else if(side=="left") {
                var placed=existing.Where(m=>m.Review.Bounds.Right<m.TargetBounds.Left-35).ToList();
                // The column's right edge is the rightmost left-margin box, or 60 px left of the
                // image, and the box is placed so its right edge lands there; negative coordinates
                // are later handled by EnsureReviewRoom.
                float x=placed.Count>0?placed.Max(m=>m.Review.Bounds.Right):-60;
                float y=Math.Max(35,data.BoxY);
                foreach(var m in placed.OrderBy(m=>m.Review.BoxY))
                    if(y<m.Review.Bounds.Bottom+24 && y+data.BoxH>m.Review.BoxY-24) y=m.Review.Bounds.Bottom+24;
                ReviewLayout.TranslateComment(mark,x-data.BoxW-data.BoxX,y-data.BoxY);
            } else if(side=="above") ReviewLayout.TranslateComment(mark,Math.Max(35,data.BoxX)-data.BoxX,-60-data.BoxH-data.BoxY);
            else if(side=="below") ReviewLayout.TranslateComment(mark,Math.Max(35,data.BoxX)-data.BoxX,doc.Height+60-data.BoxY);
        }
        /// <summary>
        /// Grows the canvas so the mark's bounds keep 28 px of room on the left and top and 32 px
        /// on the right and bottom, shifting the pixels and every mark when space is added on the
        /// left or top. E.g. a 1000 × 800 image with bounds from x 10 to 1300 gets left = 18 and
        /// becomes 1350 wide. It saves no undo step itself, and CheckSize may throw for the callers
        /// to catch.
        /// </summary>
        void EnsureReviewRoom(Mark mark) {
            RectangleF b=mark.Bounds;
            int left=Math.Max(0,(int)Math.Ceiling(28-b.Left)),top=Math.Max(0,(int)Math.Ceiling(28-b.Top));
            int right=Math.Max(doc.Width+left,(int)Math.Ceiling(b.Right+left+32)),bottom=Math.Max(doc.Height+top,(int)Math.Ceiling(b.Bottom+top+32));
            CheckSize(right,bottom);
            // Nothing changes, so no new bitmap is created.
            if(right==doc.Width&&bottom==doc.Height&&left==0&&top==0)return;
            var image=new Bitmap(right,bottom);using(var g=Graphics.FromImage(image)){g.Clear(Color.White);g.DrawImageUnscaled(doc.Image,left,top);}doc.SetImage(image);
            if(left!=0||top!=0)foreach(var m in doc.Marks)ReviewLayout.Translate(m,left,top);
        }
        /// <summary>
        /// Moves the selected review into the margin on the chosen side, using the same undo and
        /// rollback pattern as creating a point.
        /// </summary>
        void PlaceSelectedReview() {
            Mark mark=canvas.Selected;if(mark==null||mark.Kind!="Review")return;
            string[] sides={"right","left","above","below"};doc.SaveUndo();
            try {
                ApplyReviewPlacement(mark,sides[pointPlacement.SelectedIndex],true,Reviews().Where(m=>!ReferenceEquals(m,mark)).ToList());
                EnsureReviewRoom(mark);ApplyZoom();MarkDirty();
            } catch(Exception ex){doc.Undo();canvas.Selected=null;ApplyZoom();RefreshReviewControls();Error("Kunne ikke plassere kommentaren",ex);}
        }
        /// <summary>
        /// Stacks all comment boxes in one right-hand column in the order of their targets'
        /// vertical centres. Each box is centred on its target but never above the previous box's
        /// bottom plus 26 px, e.g. 100 px boxes whose targets are centred at 100 and 120 land at 50
        /// and 176.
        /// </summary>
        void ArrangeReviews() {
            var ordered=Reviews().OrderBy(m=>m.TargetBounds.Top+m.TargetBounds.Height/2).ToList(); if(ordered.Count==0)return; doc.SaveUndo();
            try {
                // The column starts at the leftmost box already 70 px past the rightmost target,
                // or 60 px right of the image.
                float right=ordered.Max(m=>m.TargetBounds.Right)+70; var rightOccupied=ordered.Where(m=>m.Review.BoxX>=right).Select(m=>m.Review.BoxX).ToList(); float x=rightOccupied.Count>0?rightOccupied.Min():doc.Width+60;
                float y=32;
                foreach(var mark in ordered) { ReviewLayout.FitComment(mark);ReviewLayout.PlaceComment(mark,"right"); float targetY=Math.Max(y,mark.TargetBounds.Top+mark.TargetBounds.Height/2-mark.Review.BoxH/2); ReviewLayout.TranslateComment(mark,x-mark.Review.BoxX,targetY-mark.Review.BoxY); y=targetY+mark.Review.BoxH+26; }
                // Run after every box has moved, because each call may shift all marks when space
                // is added on the left or top.
                foreach(var mark in ordered) EnsureReviewRoom(mark);
                canvas.Selected=null;ApplyZoom();MarkDirty();RefreshReviewControls();SetStatus("Kommentarboksene er ordnet etter datafeltenes rekkefølge. Numrene er beholdt.");
            } catch(Exception ex){doc.Undo();canvas.Selected=null;ApplyZoom();RefreshReviewControls();Error("Kunne ikke ordne kommentarboksene",ex);}
        }
        /// <summary>
        /// Sets up the tray icon and menu, the language-change subscription that closing removes
        /// again, the edition label and license renewal.
        /// </summary>
        void InitializeCommercialUi(bool background) {
            startInBackground=background;
            appTray=new NotifyIcon{Icon=Icon,Text="WELROFEN-Snipp",Visible=true};
            var menu=new ContextMenuStrip();
            menu.Items.Add("Open editor",null,(s,e)=>{Show();WindowState=FormWindowState.Normal;Activate();});
            menu.Items.Add("Capture region",null,async(s,e)=>await CaptureScreen("region",null));
            // Exit shows the form before closing so unsaved-change prompts are visible.
            menu.Items.Add("Settings",null,(s,e)=>ShowSettings()); menu.Items.Add("Exit",null,(s,e)=>{Show();Close();});
            appTray.ContextMenuStrip=L.Menu(menu);
            appTray.DoubleClick += (s,e)=>{Show();WindowState=FormWindowState.Normal;Activate();};
            L.Changed += OnLanguageChanged;
            FormClosed += (s,e)=>{L.Changed-=OnLanguageChanged;if(appTray!=null){appTray.Visible=false;appTray.Dispose();}};
            L.Ignore(documentTitle);
            UpdateEdition(); InitializeLicenseRenewalUi();
        }
        /// <summary>
        /// Reapplies translations and refreshes texts that are built in code.
        /// </summary>
        void OnLanguageChanged(object sender, EventArgs args) {
            if(IsDisposed) return; L.Apply(this); RefreshTitle(); RefreshReviewControls(); UpdateEdition();
        }
        void UpdateEdition() {
            if(editionLabel!=null) editionLabel.Text=LicenseManager.IsLicensed?"WELROFEN-Snipp · "+L.T("Licensed"):"WELROFEN-Snipp · DEMO";
            RefreshTitle(); canvas.Invalidate();
        }
        /// <summary>
        /// Shows the license manager's message and returns false when the feature is not available.
        /// </summary>
        bool RequireFeature(string name) {
            string message;
            if(LicenseManager.CanFeature(name,out message)) return true;
            UiMessage.Show(this,message,"Demo edition",MessageBoxButtons.OK,MessageBoxIcon.Information);
            return false;
        }
        /// <summary>
        /// Returns true at once for the combination already held. The old hotkey is released before
        /// registering, because both use the same id; if the new one fails, the previous one is
        /// registered again so it keeps working.
        /// </summary>
        bool SetGlobalHotkey(Keys key,uint modifiers) {
            if(registeredKey==key&&registeredModifiers==modifiers) return true;
            if(!AppSettings.ValidHotkey(key,modifiers)) return false;
            UnregisterHotKey(Handle,HotkeyId);
            if(RegisterHotKey(Handle,HotkeyId,modifiers|0x4000,(uint)key)) { registeredKey=key;registeredModifiers=modifiers;return true; }
            if(registeredKey!=Keys.None) RegisterHotKey(Handle,HotkeyId,registeredModifiers|0x4000,(uint)registeredKey);
            return false;
        }
        /// <summary>
        /// The settings dialog receives SetGlobalHotkey so it can try a shortcut and learn whether
        /// it is free.
        /// </summary>
        void ShowSettings() { using(var d=new SettingsForm(SetGlobalHotkey)) d.ShowDialog(this); UpdateEdition(); }
        void ShowLicense() { using(var d=new ActivationForm()) d.ShowDialog(this); UpdateEdition(); }
        ContextMenuStrip SettingsMenu() {
            return L.Menu(new ContextMenuStrip { Items={
                {"Settings / language / shortcut",null,(s,e)=>ShowSettings()},
                {"Activate license",null,(s,e)=>ShowLicense()},
                {"Demonstrate features",null,(s,e)=>{if(SaveBeforeReplace())NewDemo();}},
                {"About Nordhav Systems AS",null,(s,e)=>UiMessage.Show(this,"WELROFEN-Snipp\nVersion 2.1.0\n© 2026 Nordhav Systems AS. All rights reserved.\n\n"+L.T("Edition")+": "+L.T(LicenseManager.ModeLabel)+"\n\n"+L.T("Demo limits: 3 review points, watermarked exports up to 1200 px, 10-second videos. Editable project saving, library, OCR and interval capture require activation."),"Nordhav Systems AS")}}});
        }
        /// <summary>
        /// The plain render is disposed here; callers dispose the returned export bitmap with
        /// using.
        /// </summary>
        Bitmap RenderForExport() { using(Bitmap rendered=doc.Render()) return LicenseManager.AddDemoWatermark(rendered); }
        /// <summary>
        /// A white 1200 × 760 page opened as not dirty, so closing it asks nothing.
        /// </summary>
        void NewEmptyDocument() {
            SnipDocument document=new SnipDocument(); Bitmap bitmap=new Bitmap(1200,760);
            using(Graphics g=Graphics.FromImage(bitmap)) g.Clear(Color.White);
            document.SetImage(bitmap); document.Title=L.T("Untitled capture"); SetDocument(document,false);
            SetStatus("Capture a region, open an image or paste with Ctrl+V. Settings contains language, shortcut and activation.");
        }
        /// <summary>
        /// Draws a synthetic table in memory and adds three editable review points with boxes in a
        /// column at x 1120, 230 px apart.
        /// </summary>
        void NewDemo() {
            Bitmap image=new Bitmap(1640,1000);
            using(Graphics g=Graphics.FromImage(image)) {
                g.Clear(Color.White);g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using(Brush brush=new SolidBrush(Theme.Navy))g.FillRectangle(brush,0,0,1040,112);
                using(Font f=new Font("Segoe UI",34,FontStyle.Bold,GraphicsUnit.Pixel))g.DrawString(L.T("LEAN COMPLETION"),f,Brushes.White,42,34);
                using(Font f=new Font("Segoe UI",21,GraphicsUnit.Pixel)) {
                    g.DrawString(L.T("Synthetic content · select and edit the review points"),f,Brushes.DimGray,42,145);
                    string[] headers={"ITEM","DESCRIPTION","STATUS"};int[] xs={46,250,810};
                    using(Brush rowBrush=new SolidBrush(Theme.Pale))g.FillRectangle(rowBrush,35,212,970,48);
                    for(int i=0;i<headers.Length;i++)g.DrawString(L.T(headers[i]),f,Brushes.Black,xs[i],224);
                    for(int r=0;r<10;r++) {
                        int y=274+r*56; if(r%2==1)g.FillRectangle(Brushes.WhiteSmoke,35,y-5,970,56);
                        g.DrawString("DEMO-"+(r+1).ToString("000"),f,Brushes.DimGray,46,y+8); g.DrawString(L.T("Sample component")+" "+(r+1).ToString(),f,Brushes.DimGray,250,y+8);
                        g.DrawString(r==2?L.T("REVIEW"):L.T("READY"),f,Brushes.DimGray,810,y+8);
                    }
                    g.DrawString("© 2026 Nordhav Systems AS",f,Brushes.DimGray,42,932);
                }
            }
            SnipDocument document=new SnipDocument(); document.SetImage(image); document.Title=L.T("Feature demonstration");
            string[] titles={L.T("Review a data field"),L.T("Move and resize"),L.T("Edit every point")};
            string[] notes={L.T("Draw a rectangle. Add a number, heading and comment."),L.T("Drag the box, numbered badges and corner handles independently."),L.T("Double-click to edit text, exact coordinates and connector bends.")};
            int[] rows={375,543,711};
            for(int i=0;i<3;i++) {
                Mark mark=ReviewLayout.Create(new RectangleF(38,rows[i],970,51),(i+1).ToString(),titles[i],notes[i],ReviewColors[i],22,3,"right");
                mark.Review.BoxW=450; mark.Review.BoxH=170; mark.Review.BadgeSize=38; ReviewLayout.FitComment(mark); ReviewLayout.PlaceComment(mark,"right");
                // TranslateComment takes offsets, so subtracting the current box position moves
                // the box to an exact spot.
                ReviewLayout.TranslateComment(mark,1120-mark.Review.BoxX,240+i*230-mark.Review.BoxY);mark.Review.TargetBadgeX=23; document.Marks.Add(mark);
            }
            // Opened as not dirty because nothing has been edited yet.
            SetDocument(document,false); SetStatus("Demonstration is generated in memory. Demo exports always contain watermarks.");
        }
        /// <summary>
        /// Runs once; the 60 s timer starts in Shown together with an immediate check, and closing
        /// stops and releases it.
        /// </summary>
        void InitializeLicenseRenewalUi() {
            if(licenseRenewalTimer!=null)return;
            lastObservedLicenseState=LicenseManager.IsLicensed;
            licenseRenewalTimer=new System.Windows.Forms.Timer{Interval=60000};
            licenseRenewalTimer.Tick+=async(s,e)=>await CheckLicenseLease();
            Shown+=async(s,e)=>{if(licenseRenewalTimer!=null){licenseRenewalTimer.Start();await CheckLicenseLease();}};
            FormClosed+=(s,e)=>{if(licenseRenewalTimer!=null){licenseRenewalTimer.Stop();licenseRenewalTimer.Dispose();licenseRenewalTimer=null;}};
        }
        /// <summary>
        /// Skips when a check is still running, the form is gone, or the build is demo-only. When
        /// the license state flips to inactive, a running interval is stopped and the edition label
        /// updated. A license that stays inactive keeps reporting its last error.
        /// </summary>
        async Task CheckLicenseLease() {
            if(licenseRenewalBusy||IsDisposed||LicenseManager.IsDemoOnly)return;
            licenseRenewalBusy=true;
            try {
                await LicenseManager.RenewAsync();
                if(IsDisposed)return;
                bool active=LicenseManager.IsLicensed;
                if(active!=lastObservedLicenseState) {
                    if(!active && intervalTimer!=null) EndInterval();
                    UpdateEdition();
                    if(!active) SetStatus(LicenseManager.LastError);
                    lastObservedLicenseState=active;
                }
                else if(!active && !string.IsNullOrEmpty(LicenseManager.LicenseId)
                        && !string.IsNullOrEmpty(LicenseManager.LastError))
                    SetStatus(LicenseManager.LastError);
            }
            finally { licenseRenewalBusy=false; }
        }
    }
}
