/*
 * Pins ReviewEditing's hit testing and dragging on a review mark, which has a target rectangle, a
 * comment box, a badge on each, and a two-point connector. HitTest returns a handle name such as
 * target-nw, box-body or line-0, or null when nothing is hit. Drag takes that name, an untouched
 * original and the total offset, and rewrites the target mark starting from the original. State
 * joins every field a drag may change, so Drags can compare a dragged clone with a clone edited by
 * hand.
 */
using System;
using System.Drawing;
using System.Linq;
using Xunit;

namespace Renremex.Tests
{
    public class ReviewEditingTests
    {
        // Target (100,100)-(180,140) with its badge on the top-left corner; box 60 to the right,
        // its badge on the box's top-left corner; connector (180,120) → (240,120).
        static Mark Review() { return ReviewLayout.Create(new RectangleF(100, 100, 80, 40), "1", "Title", "Body", Color.Blue, 20, 3, "right"); }
        /// <summary>
        /// The default tolerance is 4 pixels.
        /// </summary>
        static string Hit(Mark mark, float x, float y, float tolerance = 4) { return ReviewEditing.HitTest(mark, new PointF(x, y), tolerance); }

        /// <summary>Everything a drag may change.</summary>
        static string State(Mark m)
        {
            var r = m.Review;
            return string.Join(" ", new object[] { m.X, m.Y, m.W, m.H, r.BoxX, r.BoxY, r.BoxW, r.BoxH, r.TargetBadgeX, r.TargetBadgeY, r.CommentBadgeX, r.CommentBadgeY }.Concat(m.Points.Select(p => (object)p)));
        }

        /// <summary>Drags a copy of the original and compares it with the original changed as expected.</summary>
        static void Drags(Mark original, string handle, float dx, float dy, bool entireGroup, Action<Mark> expected)
        {
            // Working on two clones leaves the original unchanged, so every case in a test starts
            // from the same layout.
            Mark target = original.Clone(), wanted = original.Clone(); expected(wanted);
            ReviewEditing.Drag(target, original, handle, new PointF(dx, dy), entireGroup);
            Assert.Equal(State(wanted), State(target));
        }

        [Fact]
        public void HitTestPicksHandlesThenBadgesThenBodiesThenConnector()
        {
            Mark m = Review(); var r = m.Review;
            Assert.Equal("target-nw", Hit(m, 101, 101));                // corner over the badge and body on the same spot
            Assert.Equal("target-nw", Hit(m, 100.5f, 100, 0));          // the tolerance is at least 1
            Assert.Equal("line-0", Hit(m, 176, 125, 30));               // nearest, though target-se is in reach and tried first
            Assert.Equal("target-badge", Hit(m, 100, 115, 2));          // badge disc beyond the corner handle, over the target body
            Assert.Equal("comment-badge", Hit(m, 240, r.BoxY + 15, 2));
            Assert.Equal("box-body", Hit(m, 400, r.BoxY + r.BoxH / 2));
            Assert.Equal("target-body", Hit(m, 150, 128));
            Assert.Equal("line-body", Hit(m, 210, 121, 1));
            // Six pixels from the connector at y = 120 is out of reach with a tolerance of 1,
            // while the single pixel in the line above is in reach.
            Assert.Null(Hit(m, 210, 126, 1));
            Assert.Null(Hit(m, 50, 300));
            Mark other = Review(); other.Kind = "Rectangle";
            // Marks of another kind, and reviews that have no Review data, never hit.
            Assert.Null(Hit(other, 101, 101));
            other.Kind = "Review"; other.Review = null;
            Assert.Null(Hit(other, 101, 101));

            // A box moved over the target: target corners win ties, the box body wins over the target body.
            r.BoxX = 180; r.BoxY = 140;
            Assert.Equal("target-se", Hit(m, 180, 140));
            r.BoxX = 150; r.BoxY = 110;
            Assert.Equal("box-body", Hit(m, 165, 130));
        }

        [Fact]
        public void DragMovesOnlyTheGrabbedPart()
        {
            Mark o = Review();
            // Every drag uses the same offset of (10, 5). The lambdas below describe which fields
            // each handle moves, and they are combined with + as multicast delegates.
            Func<PointF, PointF> by = p => new PointF(p.X + 10, p.Y + 5);
            Action<Mark> target = m => { m.X += 10; m.Y += 5; }, targetBadge = m => { m.Review.TargetBadgeX += 10; m.Review.TargetBadgeY += 5; },
                box = m => { m.Review.BoxX += 10; m.Review.BoxY += 5; }, commentBadge = m => { m.Review.CommentBadgeX += 10; m.Review.CommentBadgeY += 5; },
                first = m => m.Points[0] = by(m.Points[0]), last = m => m.Points[1] = by(m.Points[1]);
            // The target body carries its badge and the connector's first point; the box body
            // carries its badge and the connector's last point.
            Drags(o, "target-body", 10, 5, false, target + targetBadge + first);
            Drags(o, "box-body", 10, 5, false, box + commentBadge + last);
            Drags(o, "target-badge", 10, 5, false, targetBadge);
            Drags(o, "comment-badge", 10, 5, false, commentBadge);
            Drags(o, "line-1", 10, 5, false, last);
            Drags(o, "line-body", 10, 5, false, first + last);
            // An index past the two connector points changes nothing.
            Drags(o, "line-7", 10, 5, false, m => { });
            // With entireGroup set to true, even a corner handle moves every part by the offset
            // instead of resizing.
            Drags(o, "target-se", 10, 5, true, target + targetBadge + box + commentBadge + first + last);
        }

        [Fact]
        public void CornerDragsResizeWithMinimumSizeAndCarryTheirPoints()
        {
            Mark o = Review(); var r = o.Review; float bottom = r.BoxY + r.BoxH;
            // Dragging nw by (-20, -10) moves the corner to (80, 90) and grows the target to 100
            // by 50. The first point stays at the middle of the right edge, (180, 115).
            Drags(o, "target-nw", -20, -10, false, m => { m.X = 80; m.Y = 90; m.W = 100; m.H = 50; m.Review.TargetBadgeX = 80; m.Review.TargetBadgeY = 90; m.Points[0] = new PointF(180, 115); });
            // A shrink of 500 stops at 12 by 12, and the first point follows to (112, 106), the
            // middle of the new right edge.
            Drags(o, "target-se", -500, -500, false, m => { m.W = m.H = 12; m.Points[0] = new PointF(112, 106); });
            // Pushing nw past the far corner keeps the se corner at (180, 140) with a size of 12
            // by 12, so the nw corner lands at (168, 128).
            Drags(o, "target-nw", 500, 500, false, m => { m.X = 168; m.Y = 128; m.W = m.H = 12; m.Review.TargetBadgeX = 168; m.Review.TargetBadgeY = 128; m.Points[0] = new PointF(180, 134); });
            // The box's minimum size is 100 by 60, and its connector point sits at the middle of
            // its left edge.
            Drags(o, "box-se", -1000, -1000, false, m => { m.Review.BoxW = 100; m.Review.BoxH = 60; m.Points[1] = new PointF(r.BoxX, r.BoxY + 30); });
            Drags(o, "box-nw", 40, 1000, false, m =>
            {
                // Moving nw down by 1000 is held at the minimum height of 60 with the bottom edge
                // fixed, while moving 40 to the right shrinks the width by 40.
                m.Review.BoxX = m.Review.CommentBadgeX = r.BoxX + 40; m.Review.BoxY = m.Review.CommentBadgeY = bottom - 60;
                m.Review.BoxW = r.BoxW - 40; m.Review.BoxH = 60; m.Points[1] = new PointF(r.BoxX + 40, bottom - 30);
            });
        }

        [Fact]
        public void DragAppliesTheTotalOffsetFromTheOriginalAndIgnoresNonFiniteDeltas()
        {
            Mark o = Review(), t = o.Clone(); string before = State(o);
            ReviewEditing.Drag(t, o, "box-body", new PointF(10, 5), false);
            // The second call applies (20, 10) measured from the original rather than adding to
            // the first call, so the box ends up 20 by 10 away from where it started.
            ReviewEditing.Drag(t, o, "box-body", new PointF(20, 10), false);
            // Deltas containing NaN or infinity leave the mark exactly as it was, even when
            // entireGroup is true.
            ReviewEditing.Drag(t, o, "box-body", new PointF(float.NaN, 0), false);
            ReviewEditing.Drag(t, o, "target-body", new PointF(0, float.PositiveInfinity), true);
            Assert.Equal(new PointF(o.Review.BoxX + 20, o.Review.BoxY + 10), new PointF(t.Review.BoxX, t.Review.BoxY));
            Assert.Equal(o.Points[0], t.Points[0]);
            t.Points[0] = new PointF(-1, -1); t.Review.BoxW = 1;        // the target shares nothing with the original
            Assert.Equal(before, State(o));
        }
    }
}
