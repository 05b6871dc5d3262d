/*
 * Supplies pointer editing for marks of kind Review, which have a target rectangle, a comment box,
 * two badge points and a polyline in Points. Handles lists named positions, HitTest turns a
 * pointer position into one name, Drag applies an offset for that name, and DrawHandles paints the
 * handles at a constant on-screen size. The names form the shared protocol between these methods:
 * "target-" or "box-" plus a corner, "target-badge", "comment-badge", "line-" plus a point index,
 * and the body names from HitTest.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Renremex
{
    public static class ReviewEditing
    {
        /// <summary>
        /// Each code gives north or south first and west or east second, and Resize reads the
        /// characters in that order.
        /// </summary>
        private static readonly string[] Corners = { "nw", "ne", "sw", "se" };

        /// <summary>
        /// Returns an empty dictionary for a non-review mark. Otherwise it lists eight corners, two
        /// badges and one indexed entry per polyline point.
        /// </summary>
        public static Dictionary<string, PointF> Handles(Mark mark)
        {
            var handles = new Dictionary<string, PointF>();
            if (!IsReview(mark)) return handles;
            AddCorners(handles, "target-", mark.TargetBounds);
            AddCorners(handles, "box-", mark.Review.Bounds);
            handles.Add("target-badge", new PointF(mark.Review.TargetBadgeX, mark.Review.TargetBadgeY));
            handles.Add("comment-badge", new PointF(mark.Review.CommentBadgeX, mark.Review.CommentBadgeY));
            if (mark.Points != null)
                for (int i = 0; i < mark.Points.Count; i++) handles.Add("line-" + i, mark.Points[i]);
            return handles;
        }

        /// <summary>
        /// Works in two passes. The first takes the nearest point handle within tolerance among
        /// corners, line points and badges. The second tests areas in fixed priority: badge discs,
        /// comment box, target rectangle, then polyline segments. Returns null when nothing is hit.
        /// </summary>
        public static string HitTest(Mark mark, PointF point, float tolerance)
        {
            if (!IsReview(mark)) return null;
            tolerance = Math.Max(1, tolerance);
            var handles = Handles(mark);
            string nearest = null; float nearestDistance = float.MaxValue;
            // If a target square and comment box overlap, the nearest corner
            // wins and target corners win ties.
            foreach (string prefix in new[] { "target-", "box-" })
                foreach (string corner in Corners) ConsiderHandle(point, handles[prefix + corner], prefix + corner, tolerance, ref nearest, ref nearestDistance);
            // Line points are considered after the corners and badges after them, so on an exact
            // tie the earlier category keeps the hit.
            if (mark.Points != null) for (int i = 0; i < mark.Points.Count; i++) ConsiderHandle(point, mark.Points[i], "line-" + i, tolerance, ref nearest, ref nearestDistance);
            ConsiderHandle(point, handles["target-badge"], "target-badge", tolerance, ref nearest, ref nearestDistance);
            ConsiderHandle(point, handles["comment-badge"], "comment-badge", tolerance, ref nearest, ref nearestDistance);
            if (nearest != null) return nearest;

            // The badge size is clamped to at least 8. With BadgeSize 20 and tolerance 4, the
            // radius is 20/2 + 4 = 14.
            float badgeRadius = Math.Max(8, mark.Review.BadgeSize) / 2f + tolerance;
            if (Distance(point, handles["target-badge"]) <= badgeRadius) return "target-badge";
            if (Distance(point, handles["comment-badge"]) <= badgeRadius) return "comment-badge";
            if (Contains(mark.Review.Bounds, point, tolerance)) return "box-body";
            if (Contains(mark.TargetBounds, point, tolerance)) return "target-body";
            if (mark.Points != null)
                for (int i = 1; i < mark.Points.Count; i++)
                    if (DistanceToSegment(point, mark.Points[i - 1], mark.Points[i]) <= tolerance + Math.Max(1, mark.Stroke) / 2f) return "line-body";
            return null;
        }

        /// <summary>
        /// Each call first resets target from a clone of original, then applies delta once. So
        /// delta must be the total offset since the drag began, and original the mark as it was
        /// then. Non-review marks, a null handle and NaN or infinite offsets leave target
        /// unchanged.
        /// </summary>
        public static void Drag(Mark target, Mark original, string handle, PointF delta, bool entireGroup)
        {
            if (!IsReview(target) || !IsReview(original) || handle == null) return;
            if (!Finite(delta.X) || !Finite(delta.Y)) return;
            Mark before = original.Clone();
            Restore(target, before);
            if (entireGroup) { ReviewLayout.Translate(target, delta.X, delta.Y); return; }
            if (handle == "target-body") { ReviewLayout.TranslateTarget(target, delta.X, delta.Y); return; }
            if (handle == "box-body") { ReviewLayout.TranslateComment(target, delta.X, delta.Y); return; }
            if (handle == "target-badge") { target.Review.TargetBadgeX += delta.X; target.Review.TargetBadgeY += delta.Y; return; }
            if (handle == "comment-badge") { target.Review.CommentBadgeX += delta.X; target.Review.CommentBadgeY += delta.Y; return; }
            // This test must come before the "line-" prefix test, because "line-body" also starts
            // with that prefix. An unparsable or out-of-range index below does nothing.
            if (handle == "line-body") { for (int i = 0; i < target.Points.Count; i++) target.Points[i] = Add(target.Points[i], delta); return; }
            if (handle.StartsWith("line-", StringComparison.Ordinal))
            {
                int index; if (int.TryParse(handle.Substring(5), out index) && index >= 0 && index < target.Points.Count) target.Points[index] = Add(target.Points[index], delta); return;
            }
            if (handle.StartsWith("target-", StringComparison.Ordinal) && IsCorner(handle.Substring(7)))
            {
                // Target corners keep at least 12 by 12. The badge and the first polyline point
                // keep their relative positions inside the rectangle as it resizes.
                var r = before.TargetBounds; var after = Resize(r, handle.Substring(7), delta, 12, 12); target.X = after.X; target.Y = after.Y; target.W = after.Width; target.H = after.Height;
                var b = Map(new PointF(before.Review.TargetBadgeX, before.Review.TargetBadgeY), r, after); target.Review.TargetBadgeX = b.X; target.Review.TargetBadgeY = b.Y; if (target.Points.Count > 0) target.Points[0] = Map(before.Points[0], r, after); return;
            }
            if (handle.StartsWith("box-", StringComparison.Ordinal) && IsCorner(handle.Substring(4)))
            {
                // Comment box corners keep at least 100 by 60, and the comment badge and last
                // polyline point are remapped through the resized box.
                var r = before.Review.Bounds; var after = Resize(r, handle.Substring(4), delta, 100, 60); target.Review.BoxX = after.X; target.Review.BoxY = after.Y; target.Review.BoxW = after.Width; target.Review.BoxH = after.Height;
                var b = Map(new PointF(before.Review.CommentBadgeX, before.Review.CommentBadgeY), r, after); target.Review.CommentBadgeX = b.X; target.Review.CommentBadgeY = b.Y;
                int last = target.Points.Count - 1; if (last >= 0) target.Points[last] = Map(before.Points[last], r, after); return;
            }
        }

        /// <summary>
        /// Pen widths and handle sizes are divided by zoom to stay constant on screen. Zoom is
        /// clamped to 0.025 to bound that division, and the graphics state is restored so the
        /// antialiasing change does not reach the caller.
        /// </summary>
        public static void DrawHandles(Graphics graphics, Mark mark, float zoom)
        {
            if (graphics == null || !IsReview(mark)) return;
            zoom = Math.Max(0.025f, zoom);
            var state = graphics.Save();
            try
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                var accent = Color.FromArgb(36, 111, 230);
                using (var pen = new Pen(accent, 1.2f / zoom))
                using (var shapePen = new Pen(accent, 1.4f / zoom))
                using (var brush = new SolidBrush(Color.White))
                using (var controlBrush = new SolidBrush(accent))
                {
                    pen.DashStyle = DashStyle.Dash;
                    DrawRectangle(graphics, pen, mark.TargetBounds);
                    DrawRectangle(graphics, pen, mark.Review.Bounds);
                    var handles = Handles(mark);
                    float size = 8f / zoom;
                    foreach (string prefix in new[] { "target-", "box-" })
                        foreach (string corner in Corners)
                        {
                            PointF p = handles[prefix + corner]; var square = new RectangleF(p.X - size / 2, p.Y - size / 2, size, size);
                            graphics.FillRectangle(brush, square); DrawRectangle(graphics, shapePen, square);
                        }
                    if (mark.Points != null) foreach (PointF p in mark.Points)
                        {
                            var circle = new RectangleF(p.X - size / 2, p.Y - size / 2, size, size);
                            graphics.FillEllipse(brush, circle);
                            graphics.DrawEllipse(shapePen, circle);
                        }
                    foreach (string name in new[] { "target-badge", "comment-badge" })
                    {
                        PointF p = handles[name]; float radius = 3f / zoom;
                        // A white disc one unit larger sits behind each accent dot, so the badge
                        // stays visible on dark backgrounds.
                        graphics.FillEllipse(brush, p.X - radius - 1 / zoom, p.Y - radius - 1 / zoom, (radius + 1 / zoom) * 2, (radius + 1 / zoom) * 2);
                        graphics.FillEllipse(controlBrush, p.X - radius, p.Y - radius, radius * 2, radius * 2);
                    }
                }
            }
            finally { graphics.Restore(state); }
        }

        private static bool IsReview(Mark mark) { return mark != null && mark.Kind == "Review" && mark.Review != null; }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        private static PointF Add(PointF p, PointF delta) { return new PointF(p.X + delta.X, p.Y + delta.Y); }
        private static void ConsiderHandle(PointF point, PointF candidate, string name, float tolerance, ref string nearest, ref float nearestDistance)
        {
            // The 0.0001 margin means a later candidate must be strictly nearer to replace an
            // earlier one.
            float distance = Distance(point, candidate); if (distance <= tolerance && distance < nearestDistance - 0.0001f) { nearest = name; nearestDistance = distance; }
        }
        private static float Distance(PointF a, PointF b) { float dx = a.X - b.X, dy = a.Y - b.Y; return (float)Math.Sqrt(dx * dx + dy * dy); }
        private static bool Contains(RectangleF r, PointF p, float tolerance) { r.Inflate(tolerance, tolerance); return r.Contains(p); }
        private static bool IsCorner(string corner) { return corner == "nw" || corner == "ne" || corner == "sw" || corner == "se"; }
        private static void AddCorners(Dictionary<string, PointF> handles, string prefix, RectangleF r) { handles.Add(prefix + "nw", new PointF(r.Left, r.Top)); handles.Add(prefix + "ne", new PointF(r.Right, r.Top)); handles.Add(prefix + "sw", new PointF(r.Left, r.Bottom)); handles.Add(prefix + "se", new PointF(r.Right, r.Bottom)); }
        /// <summary>
        /// Only the edges named by the corner move, and each moving edge is clamped to stay the
        /// minimum away from the opposite edge. Example: left 0 and right 50, dragging "se" by −80
        /// with minimum 12, gives right = max(12, −30) = 12.
        /// </summary>
        private static RectangleF Resize(RectangleF before, string corner, PointF delta, float minWidth, float minHeight)
        {
            bool west = corner[1] == 'w', north = corner[0] == 'n'; float left = before.Left, right = before.Right, top = before.Top, bottom = before.Bottom;
            if (west) left = Math.Min(right - minWidth, left + delta.X); else right = Math.Max(left + minWidth, right + delta.X);
            if (north) top = Math.Min(bottom - minHeight, top + delta.Y); else bottom = Math.Max(top + minHeight, bottom + delta.Y);
            return RectangleF.FromLTRB(left, top, right, bottom);
        }
        /// <summary>
        /// Keeps a point at the same fraction of the rectangle. A point 25% across a box 40 wide
        /// stays 25% across after the box widens to 80, and a zero-size side maps to the left or
        /// top edge.
        /// </summary>
        private static PointF Map(PointF point, RectangleF before, RectangleF after)
        {
            float u = before.Width == 0 ? 0 : (point.X - before.Left) / before.Width, v = before.Height == 0 ? 0 : (point.Y - before.Top) / before.Height;
            return new PointF(after.Left + u * after.Width, after.Top + v * after.Height);
        }
        /// <summary>
        /// Copies every editable field and gives target a new Points list, so moving target's
        /// points never changes original's list.
        /// </summary>
        private static void Restore(Mark target, Mark original)
        {
            target.Kind = original.Kind; target.X = original.X; target.Y = original.Y; target.W = original.W; target.H = original.H; target.Text = original.Text; target.ColorArgb = original.ColorArgb; target.Stroke = original.Stroke; target.FontSize = original.FontSize; target.Filled = original.Filled; target.Points = original.Points == null ? new List<PointF>() : new List<PointF>(original.Points); target.Review = original.Review == null ? null : original.Review.Clone();
        }
        /// <summary>
        /// Projects p onto the line through a and b and clamps the parameter to [0, 1] so the
        /// nearest point stays on the segment. A zero-length segment falls back to the distance to
        /// a.
        /// </summary>
        private static float DistanceToSegment(PointF p, PointF a, PointF b)
        {
            float lengthSquared = (b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y); if (lengthSquared == 0) return Distance(p, a);
            float u = ((p.X - a.X) * (b.X - a.X) + (p.Y - a.Y) * (b.Y - a.Y)) / lengthSquared; u = Math.Max(0, Math.Min(1, u));
            return Distance(p, new PointF(a.X + u * (b.X - a.X), a.Y + u * (b.Y - a.Y)));
        }
        private static void DrawRectangle(Graphics graphics, Pen pen, RectangleF r) { graphics.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height); }
    }

    internal sealed class ReviewEditResult { public Mark Mark; public string Placement; public bool OutsideImage; }
}
