using System;
using System.Collections.Generic;
using System.Drawing;

namespace Renremex
{
    /// <summary>
    /// Lays out review points: the marked data field (the target), its numbered comment box, a
    /// badge on each and the connector between them, whose first point belongs to the target and
    /// last point to the box. Also moves and scales marks of every kind.
    /// </summary>
    public static class ReviewLayout
    {
        /// <summary>Space between the target and a comment box placed beside it.</summary>
        const float Gap = 60;

        public static Mark Create(RectangleF target, string number, string title, string body, Color color, float fontSize, float stroke, string side)
        {
            Mark mark = new Mark { Kind = "Review", X = target.X, Y = target.Y, W = target.Width, H = target.Height, ColorArgb = color.ToArgb(), FontSize = fontSize, Stroke = stroke,
                Review = new ReviewPointData { Number = number, Title = title ?? "", Body = body ?? "" } };
            FitComment(mark); PlaceComment(mark, side);
            return mark;
        }

        /// <summary>
        /// Grows the box so its title and body fit its width at the mark's FontSize. A box that is
        /// already taller keeps its height.
        /// </summary>
        public static void FitComment(Mark mark)
        {
            ReviewPointData data = mark.Review; if (data == null) return;
            RectangleF area = TextArea(mark);
            float needed = area.Y - data.Bounds.Y + TitleHeight(mark, area.Width) + Mark.Measure(data.Body, mark.FontSize * .8f, FontStyle.Regular, area.Width).Height + 14;
            data.BoxH = Math.Max(Math.Max(60, data.BoxH), (float)Math.Ceiling(needed));
        }

        /// <summary>Where the box's text goes: right of the comment badge, inside the box's padding.</summary>
        internal static RectangleF TextArea(Mark mark)
        {
            RectangleF box = mark.Review.Bounds; float left = Math.Max(14, mark.Review.BadgeSize / 2 + 10);
            return new RectangleF(box.X + left, box.Y + 12, Math.Max(1, box.Width - left - 14), Math.Max(1, box.Height - 24));
        }

        /// <summary>Height of the title with the space below it; 0 without a title.</summary>
        internal static float TitleHeight(Mark mark, float width)
        {
            return string.IsNullOrEmpty(mark.Review.Title) ? 0 : Mark.Measure(mark.Review.Title, mark.FontSize, FontStyle.Bold, width).Height + 6;
        }

        /// <summary>
        /// Puts the box beside the target on side "right", "left", "above" or "below", the
        /// comment badge on the box's corner, the target badge on the target's corner and a
        /// straight connector from the target's edge to the box's edge.
        /// </summary>
        public static void PlaceComment(Mark mark, string side)
        {
            ReviewPointData data = mark.Review; if (data == null) return;
            RectangleF t = mark.TargetBounds; float cx = t.X + t.Width / 2, cy = t.Y + t.Height / 2;
            PointF from, to;
            if (side == "left") { data.BoxX = t.Left - Gap - data.BoxW; data.BoxY = cy - data.BoxH / 2; from = new PointF(t.Left, cy); to = new PointF(data.BoxX + data.BoxW, cy); }
            else if (side == "above") { data.BoxX = cx - data.BoxW / 2; data.BoxY = t.Top - Gap - data.BoxH; from = new PointF(cx, t.Top); to = new PointF(cx, data.BoxY + data.BoxH); }
            else if (side == "below") { data.BoxX = cx - data.BoxW / 2; data.BoxY = t.Bottom + Gap; from = new PointF(cx, t.Bottom); to = new PointF(cx, data.BoxY); }
            else { data.BoxX = t.Right + Gap; data.BoxY = cy - data.BoxH / 2; from = new PointF(t.Right, cy); to = new PointF(data.BoxX, cy); }
            data.TargetBadgeX = t.Left; data.TargetBadgeY = t.Top; data.CommentBadgeX = data.BoxX; data.CommentBadgeY = data.BoxY;
            mark.Points = new List<PointF> { from, to };
        }

        /// <summary>Moves the comment box, its badge and the connector's last point.</summary>
        public static void TranslateComment(Mark mark, float dx, float dy)
        {
            ReviewPointData data = mark.Review; if (data == null) return;
            data.BoxX += dx; data.BoxY += dy; data.CommentBadgeX += dx; data.CommentBadgeY += dy;
            if (mark.Points != null && mark.Points.Count > 0) mark.Points[mark.Points.Count - 1] = Offset(mark.Points[mark.Points.Count - 1], dx, dy);
        }

        /// <summary>Moves the target, its badge and the connector's first point.</summary>
        public static void TranslateTarget(Mark mark, float dx, float dy)
        {
            mark.X += dx; mark.Y += dy;
            if (mark.Review != null) { mark.Review.TargetBadgeX += dx; mark.Review.TargetBadgeY += dy; }
            if (mark.Points != null && mark.Points.Count > 0) mark.Points[0] = Offset(mark.Points[0], dx, dy);
        }

        /// <summary>Moves a mark of any kind with all its parts.</summary>
        public static void Translate(Mark mark, float dx, float dy)
        {
            mark.X += dx; mark.Y += dy;
            if (mark.Points != null) for (int i = 0; i < mark.Points.Count; i++) mark.Points[i] = Offset(mark.Points[i], dx, dy);
            ReviewPointData data = mark.Review;
            if (data != null) { data.BoxX += dx; data.BoxY += dy; data.TargetBadgeX += dx; data.TargetBadgeY += dy; data.CommentBadgeX += dx; data.CommentBadgeY += dy; }
        }

        /// <summary>
        /// Scales a mark of any kind with the picture. Stroke, text and badge sizes follow the mean
        /// of the two factors, held to the ranges a project file allows.
        /// </summary>
        public static void Scale(Mark mark, float sx, float sy)
        {
            float k = (sx + sy) / 2;
            mark.X *= sx; mark.Y *= sy; mark.W *= sx; mark.H *= sy;
            mark.Stroke = Math.Max(1, Math.Min(60, mark.Stroke * k)); mark.FontSize = Math.Max(6, Math.Min(160, mark.FontSize * k));
            if (mark.Points != null) for (int i = 0; i < mark.Points.Count; i++) mark.Points[i] = new PointF(mark.Points[i].X * sx, mark.Points[i].Y * sy);
            ReviewPointData data = mark.Review;
            if (data != null)
            {
                data.BoxX *= sx; data.BoxY *= sy; data.BoxW *= sx; data.BoxH *= sy; data.BadgeSize = Math.Max(1, data.BadgeSize * k);
                data.TargetBadgeX *= sx; data.TargetBadgeY *= sy; data.CommentBadgeX *= sx; data.CommentBadgeY *= sy;
            }
        }

        static PointF Offset(PointF p, float dx, float dy) { return new PointF(p.X + dx, p.Y + dy); }
    }
}
