/*
 * Shows a modal editor for one review mark: Edit builds the dialog around a clone of the mark, and
 * three tabs edit its text, its geometry and its connector line. The text boxes and the route grid
 * reach the clone only through Save, while the property grid writes into it at once through
 * ReviewCoordinates, whose setters reject out-of-range values. Save validates, trims the text,
 * reads the route and calls ReviewLayout.FitComment. It then packs the clone, the chosen placement
 * and the outside flag into Result. Cancelling leaves Result null, and Edit returns null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Renremex
{
    /// <summary>
    /// All edits go to working, the object returned by mark.Clone(), and the caller gets it back
    /// only through Result.
    /// </summary>
    sealed class ReviewDialog:Form
    {
        readonly Mark working;
        readonly TextBox number=new TextBox();
        readonly TextBox heading=new TextBox();
        readonly TextBox body=new TextBox();
        readonly ComboBox placement=new ComboBox();
        readonly CheckBox outside=new CheckBox();
        readonly DataGridView route=new DataGridView();
        readonly PropertyGrid coordinates=new PropertyGrid();
        /// <summary>
        /// Used only to put focus on the heading when a new mark's dialog is first shown.
        /// </summary>
        readonly bool creating;
        /// <summary>
        /// Set only by a Save that passes every check, just before DialogResult becomes OK;
        /// otherwise it stays null.
        /// </summary>
        public ReviewEditResult Result;
        ReviewDialog(Mark mark,bool isNew)
        {
            SuspendLayout();
            working=mark.Clone(); creating=isNew;
            Text=(isNew?"Nytt datapunkt":"Rediger datapunkt "+mark.Review.Number)+" · WELROFEN-Snipp";
            ClientSize=new Size(650,620); MinimumSize=new Size(610,570); StartPosition=FormStartPosition.CenterParent;
            Font=Theme.Font(10f,FontStyle.Regular); BackColor=Color.White; MinimizeBox=MaximizeBox=false;

            var tabs=new TabControl{Dock=DockStyle.Fill,Padding=new Point(18,9)};
            var text=new TabPage("Kommentar"){BackColor=Color.White,Padding=new Padding(20)};
            // Ten rows hold the caption and field for number, heading and body, then the placement
            // caption, combo, checkbox and help text; only the body row (Percent 100) stretches.
            var copyLayout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=10};
            copyLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,25));
            copyLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,35));
            copyLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,29));
            copyLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,35));
            copyLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,29));
            copyLayout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            copyLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,32));
            copyLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,35));
            copyLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,35));
            copyLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,35));
            copyLayout.Controls.Add(Caption("Nummer eller bokstav"),0,0); number.Text=working.Review.Number; number.Width=120;
            number.MaxLength=20; copyLayout.Controls.Add(number,0,1);
            copyLayout.Controls.Add(Caption("Overskrift"),0,2); heading.Text=working.Review.Title;
            heading.Dock=DockStyle.Fill; heading.MaxLength=500; copyLayout.Controls.Add(heading,0,3);
            copyLayout.Controls.Add(Caption("Kommentar"),0,4);
            body.Multiline=true;body.AcceptsReturn=true;body.ScrollBars=ScrollBars.Vertical;body.Dock=DockStyle.Fill;body.Text=working.Review.Body;body.MaxLength=20000;
            copyLayout.Controls.Add(body,0,5);
            copyLayout.Controls.Add(Caption("Plassering av kommentarboks"),0,6);
            placement.DropDownStyle=ComboBoxStyle.DropDownList;placement.Width=280;
            placement.Items.AddRange(new object[]{"Behold plasseringen","Til høyre","Til venstre","Over datafeltet","Under datafeltet"});
            // New marks default to index 1, existing ones to index 0. The item order must line up
            // with the values array in Save, which maps each index to a placement string.
            placement.SelectedIndex=isNew?1:0;copyLayout.Controls.Add(placement,0,7);
            outside.Text="Bruk eget kommentarfelt utenfor bildet";outside.AutoSize=true;outside.Checked=isNew;copyLayout.Controls.Add(outside,0,8);
            var helpText=Caption("Plassering og alle linjepunkter kan også redigeres i fanene over.");helpText.Font=Theme.Font(9f,FontStyle.Regular);
            helpText.ForeColor=Theme.Muted;copyLayout.Controls.Add(helpText,0,9);
            text.Controls.Add(copyLayout);

            var geometry=new TabPage("Plassering og størrelse"){Padding=new Padding(12),BackColor=Color.White};
            coordinates.Dock=DockStyle.Fill;coordinates.ToolbarVisible=false;coordinates.PropertySort=PropertySort.Categorized;
            // The grid edits working through ReviewCoordinates, so a change made here is already
            // in working before Save runs.
            coordinates.SelectedObject=new ReviewCoordinates(working);coordinates.HelpVisible=true;geometry.Controls.Add(coordinates);
            var geometryHelp=Caption("Koordinatene er i bildepiksler. Hvert nummermerke har en egen plassering.");geometryHelp.AutoSize=false;
            // This label is added after the Fill-docked grid, so it is docked to the top first and
            // the grid takes the remaining space.
            geometryHelp.Height=46;geometryHelp.Dock=DockStyle.Top;geometryHelp.ForeColor=Theme.Muted;geometry.Controls.Add(geometryHelp);

            var routePage=new TabPage("Forbindelseslinje"){Padding=new Padding(16),BackColor=Color.White};
            route.Dock=DockStyle.Fill;route.AllowUserToAddRows=false;route.AllowUserToDeleteRows=false;
            route.RowHeadersVisible=true; route.RowHeadersWidth=62; route.SelectionMode=DataGridViewSelectionMode.FullRowSelect;
            route.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;route.BackgroundColor=Color.White;route.BorderStyle=BorderStyle.FixedSingle;
            route.ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.AutoSize;route.AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.AllCells;
            route.Columns.Add("X","X (px)"); route.Columns.Add("Y","Y (px)");
            // Values are written with the current culture, which is the culture float.TryParse
            // uses when ReadRoute parses them back.
            foreach(PointF p in working.Points) route.Rows.Add(p.X.ToString(CultureInfo.CurrentCulture),p.Y.ToString(CultureInfo.CurrentCulture));
            // Row headers show 1-based point numbers, and they are renumbered after every insert
            // or removal.
            NumberRows(); routePage.Controls.Add(route);
            var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=50};
            buttons.Controls.Add(Theme.Button("Legg til knekkpunkt",165,(s,e)=>AddBend(),false));
            buttons.Controls.Add(Theme.Button("Fjern knekkpunkt",155,(s,e)=>RemoveBend(),false));
            var routeHelp=Caption("Første og siste punkt er linjens ender. Legg til punkter for å bøye linjen.");routeHelp.AutoSize=false;
            routeHelp.Dock=DockStyle.Top;routeHelp.Height=48;routeHelp.ForeColor=Theme.Muted;
            routePage.Controls.Add(buttons);routePage.Controls.Add(routeHelp);

            tabs.TabPages.AddRange(new[]{text,geometry,routePage});
            var footer=new Panel{Dock=DockStyle.Bottom,Width=650,Height=66,BackColor=Theme.Pale};
            var save=Theme.Button(isNew?"Opprett datapunkt":"Lagre endringer",170,(s,e)=>Save(),true);
            save.Anchor=AnchorStyles.Top|AnchorStyles.Right;save.Location=new Point(458,14);
            var cancel=Theme.Button("Avbryt",100,(s,e)=>DialogResult=DialogResult.Cancel,false);
            cancel.Anchor=AnchorStyles.Top|AnchorStyles.Right;cancel.Location=new Point(346,14);
            footer.Controls.Add(save);footer.Controls.Add(cancel);
            // The footer is added after the Fill-docked tabs, so it is docked to the bottom first.
            // CancelButton makes Escape act like the cancel button.
            Controls.Add(tabs);Controls.Add(footer);CancelButton=cancel;Theme.ScaleForm(this);
            ResumeLayout(true);Shown+=(s,e)=>{if(creating)heading.Focus();};
        }
        static Label Caption(string text)
        {
            return new Label{Text=text,AutoSize=true,ForeColor=Theme.Ink,Margin=new Padding(0,4,0,0)};
        }
        void NumberRows()
        {
            // Header values are rewritten from scratch, so numbering stays 1..n after rows move.
            for(int i=0;i<route.Rows.Count;i++) route.Rows[i].HeaderCell.Value=(i+1).ToString();
        }
        /// <summary>
        /// EndEdit commits a cell still being typed into, so its value is read. Each row must hold
        /// two parseable numbers that pass Finite; otherwise it throws InvalidOperationException
        /// with a message that AddBend and Save show to the user. An empty grid yields an empty
        /// array.
        /// </summary>
        PointF[] ReadRoute()
        {
            route.EndEdit(); PointF[] result=new PointF[route.Rows.Count];
            for(int i=0;i<result.Length;i++)
            {
                float x,y;
                if(!float.TryParse(Convert.ToString(route.Rows[i].Cells[0].Value),out x)
                   || !float.TryParse(Convert.ToString(route.Rows[i].Cells[1].Value),out y)
                   || !Finite(x) || !Finite(y))
                    throw new InvalidOperationException("Skriv gyldige X- og Y-koordinater for hvert linjepunkt.");
                result[i]=new PointF(x,y);
            }
            return result;
        }
        /// <summary>
        /// Rejects NaN, infinities and magnitudes over 100000, the same bound
        /// ReviewCoordinates.Position applies to coordinates.
        /// </summary>
        static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value)<=100000f;
        }
        /// <summary>
        /// Splits one segment by inserting its midpoint as a new row. The segment starts at the
        /// current row, or is the last segment when no cell is current.
        /// </summary>
        void AddBend()
        {
            try
            {
                // after is capped at points.Length-2 so that after+1 is still a valid index, and
                // it is raised to at least 0.
                PointF[] points=ReadRoute(); int after=route.CurrentCell==null?points.Length-2:
                    Math.Min(points.Length-2,route.CurrentCell.RowIndex); after=Math.Max(0,after);
                // Example: points (0,0),(10,20),(30,20) with the third row current (index 2) give
                // after=min(1,2)=1, so the midpoint (20,20) becomes the new row at index 2.
                PointF middle=new PointF((points[after].X+points[after+1].X)/2f,(points[after].Y+points[after+1].Y)/2f);
                route.Rows.Insert(after+1,new object[]{middle.X.ToString(CultureInfo.CurrentCulture),middle.Y.ToString(CultureInfo.CurrentCulture)});
                NumberRows();
            }
            catch(Exception ex){UiMessage.Show(this,ex.Message,"Linjen");}
        }
        void RemoveBend()
        {
            // With no current cell there is nothing to remove, so the method returns quietly.
            if(route.CurrentCell==null) return;
            int index=route.CurrentCell.RowIndex;
            // This method never removes the first or last row, because those rows are the line's
            // ends.
            if(index==0 || index==route.Rows.Count-1)
            {
                UiMessage.Show(this,"Endepunktene beholdes. Velg et punkt mellom endene for å fjerne det.","Linjen");
                return;
            }
            route.Rows.RemoveAt(index); NumberRows();
        }
        void Save()
        {
            try
            {
                coordinates.Focus(); coordinates.Refresh();
                if(string.IsNullOrWhiteSpace(number.Text))
                    throw new InvalidOperationException("Datapunktet må ha et nummer eller en bokstav.");
                if(string.IsNullOrWhiteSpace(heading.Text) && string.IsNullOrWhiteSpace(body.Text))
                    throw new InvalidOperationException("Skriv en overskrift eller en kommentar.");
                // These checks read working directly because the property grid has already written
                // into it. The minimums match the Dimension minimums in ReviewCoordinates, and the
                // badge range matches the BadgeSize setter.
                if(working.W<12f || working.H<12f || working.Review.BoxW<100f || working.Review.BoxH<60f ||
                   working.Review.BadgeSize<16f || working.Review.BadgeSize>200f)
                    throw new InvalidOperationException("Datafeltet må være minst 12 × 12 px, kommentarboksen minst 100 × 60 px og nummermerket mellom 16 og 200 px.");
                // Text is stored trimmed. Before this point the number must be non-blank and at
                // least one of heading or body must be filled in.
                working.Review.Number=number.Text.Trim(); working.Review.Title=heading.Text.Trim(); working.Review.Body=body.Text.Trim();
                // ReadRoute can still throw after the text has been written to working; the catch
                // then keeps the dialog open, and working is not returned.
                working.Points=ReadRoute().ToList(); ReviewLayout.FitComment(working);
                // These values line up by index with the placement items, so item 0 yields null
                // and item 1 yields "right".
                string[] values={null,"right","left","above","below"};
                Result=new ReviewEditResult{Mark=working,Placement=values[placement.SelectedIndex],OutsideImage=outside.Checked};
                // Setting DialogResult closes the modal dialog and makes ShowDialog in Edit return
                // OK.
                DialogResult=DialogResult.OK;
            }
            catch(Exception ex){UiMessage.Show(this,ex.Message,"Kontroller datapunktet",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
        }
        public static ReviewEditResult Edit(IWin32Window owner,Mark mark,bool creating)
        {
            // Blocks until the dialog closes, returns Result only on OK and null otherwise, and
            // disposes the dialog either way.
            using(ReviewDialog d=new ReviewDialog(mark,creating)) return d.ShowDialog(owner)==DialogResult.OK?d.Result:null;
        }
    }

    /// <summary>
    /// Adapter that exposes the mark's geometry to the PropertyGrid. Category names start with a
    /// number so that categorized sorting shows them in that order. Every setter validates the
    /// value first and throws ArgumentException before writing anything, so a rejected value leaves
    /// the mark unchanged.
    /// </summary>
    sealed class ReviewCoordinates
    {
        readonly Mark mark;
        public ReviewCoordinates(Mark value) {mark=value;}
        /// <summary>
        /// Accepts any finite value with magnitude up to 100000, negatives included.
        /// </summary>
        static float Position(float value)
        {
            if(float.IsNaN(value) || float.IsInfinity(value) || Math.Abs(value)>100000f)
                throw new ArgumentException("Ugyldig koordinat.");
            return value;
        }
        /// <summary>
        /// Accepts minimum to 30000 inclusive. Infinity fails the upper bound, and NaN needs its
        /// own check because every comparison with NaN is false. For example, a width of 8 with
        /// minimum 12 throws "mellom 12 og 30000 px".
        /// </summary>
        static float Dimension(float value,float minimum)
        {
            if(value<minimum || value>30000f || float.IsNaN(value))
                throw new ArgumentException("Størrelsen må være mellom "+minimum+" og 30000 px.");
            return value;
        }
        [Category("1. Markert datafelt"),DisplayName("Venstre (X)")]
        public float TargetX {get {return mark.X;} set {mark.X=Position(value);}}
        [Category("1. Markert datafelt"),DisplayName("Topp (Y)")]
        public float TargetY {get {return mark.Y;} set {mark.Y=Position(value);}}
        [Category("1. Markert datafelt"),DisplayName("Bredde")]
        public float TargetW {get {return mark.W;} set {mark.W=Dimension(value,12);}}
        [Category("1. Markert datafelt"),DisplayName("Høyde")]
        public float TargetH {get {return mark.H;} set {mark.H=Dimension(value,12);}}
        [Category("2. Kommentarboks"),DisplayName("Venstre (X)")]
        public float BoxX {get {return mark.Review.BoxX;} set {mark.Review.BoxX=Position(value);}}
        [Category("2. Kommentarboks"),DisplayName("Topp (Y)")]
        public float BoxY {get {return mark.Review.BoxY;} set {mark.Review.BoxY=Position(value);}}
        [Category("2. Kommentarboks"),DisplayName("Bredde")]
        public float BoxW {get {return mark.Review.BoxW;} set {mark.Review.BoxW=Dimension(value,100);}}
        [Category("2. Kommentarboks"),DisplayName("Høyde")]
        public float BoxH {get {return mark.Review.BoxH;} set {mark.Review.BoxH=Dimension(value,60);}}
        [Category("3. Nummer ved datafelt"),DisplayName("Senter X")]
        public float TargetBadgeX {get {return mark.Review.TargetBadgeX;} set {mark.Review.TargetBadgeX=Position(value);}}
        [Category("3. Nummer ved datafelt"),DisplayName("Senter Y")]
        public float TargetBadgeY {get {return mark.Review.TargetBadgeY;} set {mark.Review.TargetBadgeY=Position(value);}}
        [Category("4. Nummer ved kommentar"),DisplayName("Senter X")]
        public float CommentBadgeX {get {return mark.Review.CommentBadgeX;} set {mark.Review.CommentBadgeX=Position(value);}}
        [Category("4. Nummer ved kommentar"),DisplayName("Senter Y")]
        public float CommentBadgeY {get {return mark.Review.CommentBadgeY;} set {mark.Review.CommentBadgeY=Position(value);}}
        [Category("5. Nummermerker"),DisplayName("Diameter (px)")]
        public float BadgeSize {get {return mark.Review.BadgeSize;} set
            {if(value>200) throw new ArgumentException("Maksimal diameter er 200 px."); mark.Review.BadgeSize=Dimension(value,16);}}
    }
}
