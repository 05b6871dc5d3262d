/*
 * Shows a SnipDocument's picture scaled by Zoom, draws its marks, any preview being drawn and the
 * selection on top, and turns mouse gestures into changes to the document's Marks list. On a left
 * press, Tool decides between selecting or moving, placing text, placing a numbered step, or
 * starting a drag. OnMouseMove updates the drag and OnMouseUp commits it. The fields mode, start,
 * last, applied and moved carry the drag between these handlers, and mode is null when no drag is
 * under way. Kept changes call doc.SaveUndo before they alter the marks and OnChanged afterwards.
 * Crop and review areas are passed out through callbacks instead.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Renremex
{
    /// <summary>
    /// The drawing surface: shows the document at Zoom with its marks and the selection, and
    /// turns the mouse into marks with the current Tool. Every change saves an undo step first
    /// and raises Changed after it.
    /// </summary>
    internal sealed class EditorCanvas : Control
    {
        SnipDocument doc;
        /// <summary>
        /// selected is the current selection. original is a clone taken when a drag on a mark
        /// begins, and review drags are computed from it. preview is the mark being drawn, painted
        /// but not yet in the document.
        /// </summary>
        Mark selected, original, preview;
        /// <summary>
        /// mode is the drag under way ("move", "review", "pen", "draw") or null. handle is the
        /// review handle hit at the press, or null.
        /// </summary>
        string mode, handle;
        /// <summary>
        /// These points are in picture space: where the press was, the latest pointer position,
        /// and, for a move, the total offset already applied to the mark.
        /// </summary>
        PointF start, last, applied;
        /// <summary>
        /// moved turns true once the pointer is 3 screen pixels from the press on either axis;
        /// until then the press counts as a click. wholeGroup records whether Alt was held at the
        /// last review drag step.
        /// </summary>
        bool moved, wholeGroup;

        public string Tool { get; set; }
        public Color MarkColor { get; set; }
        public float Stroke { get; set; }
        public float TextSize { get; set; }
        public bool Filled { get; set; }
        public float Zoom { get; set; }
        /// <summary>
        /// Called with a prompt and a default text. A blank answer cancels the action.
        /// </summary>
        public Func<string, string, string> AskText { get; set; }
        public Action<Rectangle> CropRequested { get; set; }
        public Action<RectangleF> ReviewRequested { get; set; }
        public Action<Mark> ReviewEditRequested { get; set; }
        public event EventHandler Changed, SelectionChanged;

        public Mark Selected
        {
            get { return selected; }
            // Setting the same object again is ignored, so SelectionChanged fires only on a real
            // change.
            set { if (ReferenceEquals(selected, value)) return; selected = value; Invalidate(); if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty); }
        }

        public EditorCanvas()
        {
            // Double buffering with all painting done in OnPaint keeps redraws smooth. Selectable
            // lets OnMouseDown take keyboard focus.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            BackColor = Color.White; Cursor = Cursors.Cross;
            Tool = "Select"; MarkColor = Color.FromArgb(236, 84, 75); Stroke = 3; TextSize = 22; Zoom = 1;
        }

        /// <summary>
        /// Any drag and preview from the previous document are dropped and the selection is cleared
        /// before the control resizes to the new picture.
        /// </summary>
        public void SetDocument(SnipDocument document) { doc = document; mode = null; preview = null; Selected = null; ResizeCanvas(); }
        public void SelectReview(Mark mark) { Selected = mark; Invalidate(); }
        /// <summary>
        /// The size is the picture size times Zoom, rounded up and at least 1×1. For example,
        /// 801×600 at Zoom 0.5 gives 401×300.
        /// </summary>
        public void ResizeCanvas() { if (doc == null) return; Size = new Size(Math.Max(1, (int)Math.Ceiling(doc.Width * Zoom)), Math.Max(1, (int)Math.Ceiling(doc.Height * Zoom))); Invalidate(); }

        /// <summary>Gives the selected mark the current colour, stroke, text size and fill.</summary>
        public void ApplyProperties()
        {
            Mark m = selected; if (m == null || doc == null) return;
            int color = MarkColor.ToArgb();
            // When nothing differs, no undo step is saved and Changed is not raised.
            if (m.ColorArgb == color && m.Stroke == Stroke && m.FontSize == TextSize && m.Filled == Filled) return;
            doc.SaveUndo(); m.ColorArgb = color; m.Stroke = Stroke; m.FontSize = TextSize; m.Filled = Filled; m.FitText(); OnChanged();
        }

        public void DeleteSelected()
        {
            // A selection that is no longer in the document is left alone and gives no undo step.
            if (doc == null || selected == null || !doc.Marks.Contains(selected)) return;
            doc.SaveUndo(); doc.Marks.Remove(selected); Selected = null; OnChanged();
        }

        public void ChangeLayer(bool toFront)
        {
            if (doc == null || selected == null) return;
            // Marks are painted in list order, so the last index is the front and index 0 is the
            // back.
            int index = doc.Marks.IndexOf(selected), target = toFront ? doc.Marks.Count - 1 : 0;
            if (index < 0 || index == target) return;
            doc.SaveUndo(); doc.Marks.RemoveAt(index); doc.Marks.Insert(target, selected); OnChanged();
        }

        /// <summary>Drops a drag under way; a mark being moved goes back to where it was.</summary>
        public void CancelInteraction()
        {
            // A move is taken back by applying the negative of the offset moved so far. A review
            // drag is reset by replaying it from original with a zero offset.
            if (mode == "move" && moved) MoveMark(selected, -applied.X, -applied.Y);
            else if (mode == "review" && moved) ReviewEditing.Drag(selected, original, handle, PointF.Empty, true);
            // Clearing mode and releasing capture makes the next mouse up do nothing.
            mode = null; preview = null; Capture = false; Invalidate();
        }

        void OnChanged() { Invalidate(); if (Changed != null) Changed(this, EventArgs.Empty); }
        /// <summary>
        /// This converts screen to picture coordinates. At Zoom 2, a click at (100, 50) is the
        /// picture point (50, 25).
        /// </summary>
        PointF ToPicture(Point p) { return new PointF(p.X / Zoom, p.Y / Zoom); }
        static RectangleF Span(PointF a, PointF b) { return RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)); }
        /// <summary>
        /// New marks take the current colour, stroke, text size and fill.
        /// </summary>
        Mark NewMark(string kind) { return new Mark { Kind = kind, ColorArgb = MarkColor.ToArgb(), Stroke = Stroke, FontSize = TextSize, Filled = Filled }; }
        void Add(Mark mark) { doc.SaveUndo(); doc.Marks.Add(mark); Selected = mark; OnChanged(); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e); Focus();
            // Presses during a drag are ignored, and so is the second press of a double-click,
            // which OnMouseDoubleClick handles.
            if (doc == null || mode != null || e.Clicks > 1) return;
            PointF p = ToPicture(e.Location);
            // The right button only sets a pointer, and only with the Select tool.
            if (e.Button == MouseButtons.Right) { if (Tool == "Select") SetPointer(p); return; }
            if (e.Button != MouseButtons.Left) return;
            // start and last are reset at every left press, so each drag is measured from here.
            start = last = p; moved = false; applied = PointF.Empty;
            // Text-like marks and steps are placed at once on the press. The other tools start a
            // drag, and Pen collects points into preview from the first one. Capture keeps the
            // moves and the release coming to this control even outside its bounds.
            if (Tool == "Select") BeginSelect(p);
            else if (Tool == "Text" || Tool == "Callout" || Tool == "Stamp") AddText(p);
            else if (Tool == "Step") AddStep(p);
            else { mode = Tool == "Pen" ? "pen" : "draw"; if (mode == "pen") { preview = NewMark("Pen"); preview.Points.Add(p); } Capture = true; }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (mode == null) return;
            PointF p = ToPicture(e.Location);
            // Nothing happens until the pointer has moved 3 screen pixels on either axis, so a
            // plain click neither nudges a mark nor draws a tiny shape.
            if (!moved && Math.Abs(p.X - start.X) * Zoom < 3 && Math.Abs(p.Y - start.Y) * Zoom < 3) return;
            moved = true; last = p;
            // applied holds the total offset so far, so moving by the new total minus applied adds
            // only the step since the last event. For example, with a total of (10, 4) after
            // applied (7, 4), the mark moves by (3, 0). Review drags are instead recomputed from
            // original with the full offset each time.
            if (mode == "move") { MoveMark(selected, p.X - start.X - applied.X, p.Y - start.Y - applied.Y); applied = new PointF(p.X - start.X, p.Y - start.Y); }
            else if (mode == "review") { wholeGroup = (ModifierKeys & Keys.Alt) != 0; ReviewEditing.Drag(selected, original, handle, new PointF(p.X - start.X, p.Y - start.Y), wholeGroup); }
            else if (mode == "pen") preview.Points.Add(p);
            else preview = Tool == "Crop" || Tool == "Review" ? null : Shape(Tool, start, p);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left || mode == null) return;
            // The drag state is cleared before anything is committed, so the callbacks below run
            // with no drag under way.
            string finished = mode; Mark drawn = preview; mode = null; preview = null; Capture = false; Invalidate();
            // A press without movement commits nothing, and a pen click leaves no mark.
            if (!moved) return;
            if (finished == "move")
            {
                // The undo step must hold the mark where it was, so the move is taken back for it.
                PointF delta = applied; MoveMark(selected, -delta.X, -delta.Y); doc.SaveUndo(); MoveMark(selected, delta.X, delta.Y); OnChanged();
            }
            else if (finished == "review")
            {
                // As with a move, the mark is first reset to original so that the undo step
                // records it as it was. The final drag is then applied again.
                ReviewEditing.Drag(selected, original, handle, PointF.Empty, true); doc.SaveUndo();
                ReviewEditing.Drag(selected, original, handle, new PointF(last.X - start.X, last.Y - start.Y), wholeGroup); OnChanged();
            }
            else if (finished == "pen")
            {
                // This builds the bounding box of all points, starting from a zero-size rectangle
                // at the first point. For example, points (5, 8) and (20, 3) give X 5, Y 3, W 15,
                // H 5.
                RectangleF box = drawn.Points.Aggregate(new RectangleF(drawn.Points[0], SizeF.Empty), (r, q) => RectangleF.Union(r, new RectangleF(q, SizeF.Empty)));
                drawn.X = box.X; drawn.Y = box.Y; drawn.W = box.Width; drawn.H = box.Height; Add(drawn);
            }
            else if (Tool == "Crop")
            {
                // The dragged area is rounded to whole pixels and clipped to the picture. A crop
                // narrower than 2 pixels on either side is dropped.
                Rectangle crop = Rectangle.Intersect(Rectangle.Round(Span(start, last)), new Rectangle(0, 0, doc.Width, doc.Height));
                if (crop.Width >= 2 && crop.Height >= 2 && CropRequested != null) CropRequested(crop);
            }
            else if (Tool == "Review") { if (ReviewRequested != null) ReviewRequested(Span(start, last)); }
            else Add(Shape(Tool, start, last));
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (doc == null || Tool != "Select" || e.Button != MouseButtons.Left) return;
            // Cancels any move that the first press of the double-click started.
            CancelInteraction();
            Mark m = HitMark(ToPicture(e.Location)); if (m == null) return;
            Selected = m;
            if (m.Kind == "Review") { if (ReviewEditRequested != null) ReviewEditRequested(m); return; }
            // && binds before ||, so only text-carrying kinds open the prompt, and a missing
            // AskText stops every kind.
            if (m.Kind != "Text" && m.Kind != "Callout" && m.Kind != "Step" && m.Kind != "Stamp" || AskText == null) return;
            string value = AskText("Rediger tekst", m.Text);
            // Blank or unchanged text leaves the mark as it is and adds no undo step.
            if (string.IsNullOrWhiteSpace(value) || value == m.Text) return;
            doc.SaveUndo(); m.Text = value; m.FitText(); OnChanged();
        }

        void BeginSelect(PointF p)
        {
            // A selected review mark keeps priority when one of its handles is under the pointer,
            // even if another mark lies on top; otherwise the topmost mark is hit. The tolerance 6
            // / Zoom is 6 screen pixels in picture units.
            Mark hit = selected != null && selected.Kind == "Review" && ReviewEditing.HitTest(selected, p, 6 / Zoom) != null ? selected : HitMark(p);
            Selected = hit; if (hit == null) return;
            // A hit on a review handle starts a handle drag; any other hit starts a move.
            original = hit.Clone(); handle = hit.Kind == "Review" ? ReviewEditing.HitTest(hit, p, 6 / Zoom) : null;
            mode = handle != null ? "review" : "move"; Capture = true;
        }

        /// <summary>Right-click: the pointer of a selected callout or the source of a selected magnifier.</summary>
        void SetPointer(PointF p)
        {
            if (selected == null || selected.Kind != "Callout" && selected.Kind != "Magnify") return;
            // The first point is the pointer target. It is added when missing and replaced
            // otherwise.
            doc.SaveUndo(); if (selected.Points.Count == 0) selected.Points.Add(p); else selected.Points[0] = p; OnChanged();
        }

        void AddText(PointF p)
        {
            if (AskText == null) return;
            string value = AskText(Tool == "Text" ? "Tekst" : Tool == "Callout" ? "Forklaring" : "Symbol / stempel", Tool == "Stamp" ? "✓" : "");
            if (string.IsNullOrWhiteSpace(value)) return;
            Mark m = NewMark(Tool); m.Text = value; m.X = p.X; m.Y = p.Y; m.FitText();
            // A stamp is centred on the click by shifting its fitted box back by half its size. A
            // callout gets a pointer a quarter of the way in from its left edge and two font sizes
            // below its bottom.
            if (Tool == "Stamp") { m.X -= m.W / 2; m.Y -= m.H / 2; }
            if (Tool == "Callout") m.Points.Add(new PointF(m.X + m.W / 4, m.Y + m.H + m.FontSize * 2));
            Add(m);
        }

        void AddStep(PointF p)
        {
            int number = 0, parsed;
            // The new number is one above the highest numeric step text that is below 100000. With
            // steps 1, 2 and 5 the next is 6; texts that are not numbers are skipped.
            foreach (Mark m in doc.Marks) if (m.Kind == "Step" && int.TryParse(m.Text, out parsed) && parsed > number && parsed < 100000) number = parsed;
            Mark step = NewMark("Step"); step.Text = (number + 1).ToString(); step.X = p.X; step.Y = p.Y; step.FitText(); Add(step);
        }

        /// <summary>A dragged shape; a magnifier's circle is twice the dragged area around its centre, its source.</summary>
        Mark Shape(string kind, PointF a, PointF b)
        {
            Mark m = NewMark(kind);
            // Arrows and lines keep their direction as a signed W and H from the press, so either
            // can be negative.
            if (kind == "Arrow" || kind == "Line") { m.X = a.X; m.Y = a.Y; m.W = b.X - a.X; m.H = b.Y - a.Y; return m; }
            RectangleF r = Span(a, b);
            // The source is the centre of the dragged area, and the area grows by half its size on
            // each side. For example, a 40×20 drag at (100, 100) gives source (120, 110) and an
            // 80×40 box at (80, 90).
            if (kind == "Magnify") { m.Points.Add(new PointF(r.X + r.Width / 2, r.Y + r.Height / 2)); r.Inflate(r.Width / 2, r.Height / 2); }
            m.X = r.X; m.Y = r.Y; m.W = r.Width; m.H = r.Height;
            return m;
        }

        /// <summary>Moves a mark; a callout's pointer and a magnifier's source stay where they point.</summary>
        static void MoveMark(Mark m, float dx, float dy)
        {
            if (m == null) return;
            // Callouts and magnifiers move only their box and leave Points unchanged. Other kinds
            // go through ReviewLayout.Translate.
            if (m.Kind == "Callout" || m.Kind == "Magnify") { m.X += dx; m.Y += dy; } else ReviewLayout.Translate(m, dx, dy);
        }

        /// <summary>The topmost mark under the point.</summary>
        Mark HitMark(PointF p)
        {
            float tolerance = 6 / Zoom;
            // The search runs from the end of the list, which is painted last, so the front mark
            // wins.
            for (int i = doc.Marks.Count - 1; i >= 0; i--)
            {
                // Thin marks are hit within the tolerance plus half their stroke width.
                Mark m = doc.Marks[i]; float reach = tolerance + m.Stroke / 2;
                // Each pen point is tested as a segment from the previous point. For j = 0 the
                // segment has zero length, so the test is the first point itself.
                if (m.Kind == "Review" ? ReviewEditing.HitTest(m, p, tolerance) != null
                    : m.Kind == "Line" || m.Kind == "Arrow" ? Distance(p, new PointF(m.X, m.Y), new PointF(m.X + m.W, m.Y + m.H)) <= reach
                    : m.Kind == "Pen" ? m.Points.Count > 0 && Enumerable.Range(0, m.Points.Count).Any(j => Distance(p, m.Points[Math.Max(0, j - 1)], m.Points[j]) <= reach)
                    : m.Bounds.Contains(p)) return m;
            }
            return null;
        }

        static float Distance(PointF p, PointF a, PointF b)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y, length = dx * dx + dy * dy;
            // u is p's projection onto ab as a fraction of its length, clamped to 0..1 so that the
            // nearest point stays on the segment. A zero-length segment uses a. For example, with
            // a (0, 0), b (10, 0) and p (15, 3), u clamps to 1 and the distance is √34 ≈ 5.83.
            float u = length == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length));
            float x = a.X + u * dx - p.X, y = a.Y + u * dy - p.Y;
            return (float)Math.Sqrt(x * x + y * y);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.Clear(BackColor);
            if (doc == null || doc.Image == null) return;
            // Everything after this is drawn in picture coordinates. Shrinking uses smoothed
            // resampling, while enlarging keeps the pixels sharp.
            g.ScaleTransform(Zoom, Zoom);
            g.InterpolationMode = Zoom < 1 ? InterpolationMode.HighQualityBilinear : InterpolationMode.NearestNeighbor;
            g.DrawImage(doc.Image, new Rectangle(0, 0, doc.Width, doc.Height));
            foreach (Mark m in doc.Marks) m.Draw(g, doc.Image);
            if (preview != null) preview.Draw(g, doc.Image);
            // The width is divided by Zoom so that the dashed outline stays 1.5 screen pixels wide
            // at any zoom.
            using (Pen dashed = new Pen(Color.FromArgb(36, 111, 230), 1.5f / Zoom) { DashStyle = DashStyle.Dash })
            {
                // Crop and review drags have no preview mark, so their area is shown as a dashed
                // rectangle.
                if (mode == "draw" && moved && (Tool == "Crop" || Tool == "Review")) { RectangleF r = Span(start, last); g.DrawRectangle(dashed, r.X, r.Y, r.Width, r.Height); }
                // Returning inside the using block still disposes the pen.
                if (selected == null) return;
                if (selected.Kind == "Review") ReviewEditing.DrawHandles(g, selected, Zoom);
                else { RectangleF b = selected.Bounds; g.DrawRectangle(dashed, b.X, b.Y, b.Width, b.Height); }
            }
        }
    }
}
