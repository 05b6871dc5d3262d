/*
 * Drives the editor's review-point feature through its real form on the UI thread. Each test
 * builds an Editor, queues answers for the dialogs it will open with Ui.Answer, then clicks
 * buttons or drags on the canvas, scaling document coordinates by Zoom. The checks then read the
 * document's marks: target bounds, comment-box position, connector points and picture size. The
 * picture is expected to grow whenever a box would fall outside it. Undo is pressed to confirm
 * that a gesture or layout step reverts in one go.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Renremex.Tests
{
    public class ReviewTests
    {
        /// <summary>
        /// Keeps only marks of kind "Review" in document order, which the numbering and index
        /// checks rely on.
        /// </summary>
        static Mark[] Reviews(Editor editor) { return editor.Doc.Marks.Where(m => m.Kind == "Review").ToArray(); }

        /// <summary>Fills the review dialog's heading and comment, picks a placement and saves.</summary>
        static System.Action<Form> Fill(string heading, int placement, bool outside, string save)
        {
            return f =>
            {
                // Indexes 1 and 2 are taken as heading and comment, so the first text box is left
                // alone and the dialog's control order must keep it first.
                var boxes = Ui.All<TextBox>(f).ToList(); boxes[1].Text = heading; boxes[2].Text = "Comment for " + heading;
                // Placement is an index into the first combo box, and outside sets the first check
                // box.
                Ui.All<ComboBox>(f).First().SelectedIndex = placement; Ui.All<CheckBox>(f).First().Checked = outside;
                // Ui.Click builds an action for the given caption, which is applied at once to
                // this dialog to press its save button.
                Ui.Click(save)(f);
            };
        }

        [Fact]
        public void ReviewToolCreatesAPointInAMarginAndItsDialogEditsIt()
        {
            // The picture is 600×400 in document units, while every gesture below is multiplied by
            // Zoom because the canvas takes screen pixels.
            using (var editor = new Editor(Ui.Picture("review.png", 600, 400)))
                Ui.Run(() =>
                {
                    EditorCanvas canvas = editor.Canvas; float z = canvas.Zoom;
                    Ui.Get<Dictionary<string, Button>>(editor.Form, "toolButtons")["Review"].PerformClick();
                    // The answer is queued before the drag because the drag is what opens the
                    // dialog.
                    Ui.Answer(Fill("Total", 1, true, "Create review point"));
                    // Dragging from (100,100) to (200,150) in document units yields the 100×50
                    // target checked below.
                    Ui.Drag(canvas, 100 * z, 100 * z, 200 * z, 150 * z);
                    Mark review = Reviews(editor).Single();
                    Assert.Equal(new RectangleF(100, 100, 100, 50), review.TargetBounds);
                    Assert.Equal("1", review.Review.Number); Assert.Equal("Total", review.Review.Title);
                    // With placement 1 and outside, the box starts at 660, past the 600-wide
                    // picture, so the width must grow to at least the box's right edge plus 32.
                    Assert.Equal(660, review.Review.BoxX);
                    Assert.True(editor.Doc.Width >= review.Review.Bounds.Right + 32, "the picture grew to hold the box");
                    Assert.Same(review, canvas.Selected);

                    // Dragging the selected point's comment box moves the box and the connector's end, in one undo step.
                    z = canvas.Zoom; float boxX = review.Review.BoxX, boxY = review.Review.BoxY; PointF start = review.Points[0];
                    // Grabs the box at offset (200,50) and moves it by (30,40); the ranges accept
                    // a result within two units of that move.
                    Ui.Drag(canvas, (boxX + 200) * z, (boxY + 50) * z, (boxX + 230) * z, (boxY + 90) * z);
                    Assert.InRange(review.Review.BoxX - boxX, 28, 32); Assert.InRange(review.Review.BoxY - boxY, 38, 42);
                    // Only the connector's last point follows the box; its first point stays on
                    // the target.
                    Assert.Equal(review.Review.BoxX, review.Points.Last().X); Assert.Equal(start, review.Points[0]);
                    // The mark is looked up again after undo instead of reusing the old reference.
                    Ui.Get<Button>(editor.Form, "undo").PerformClick(); review = Reviews(editor).Single();
                    Assert.Equal(boxX, review.Review.BoxX);

                    // Double-clicking inside the target at (150,125) reopens the dialog; placement
                    // 4 without outside is expected to centre the box 60 below the target.
                    Ui.Answer(Fill("Sum", 4, false, "Save changes"));
                    Ui.Mouse(canvas, "MouseDoubleClick", 150 * canvas.Zoom, 125 * canvas.Zoom);
                    review = Reviews(editor).Single();
                    Assert.Equal("Sum", review.Review.Title);
                    Assert.Equal(review.TargetBounds.Bottom + 60, review.Review.BoxY);
                    // The target is read after saving because growing the picture to the left
                    // moves it, leaving X beyond the original 100.
                    RectangleF field = review.TargetBounds;
                    // The connector starts at the bottom centre: X plus half of the 100 width.
                    Assert.Equal(new PointF(field.X + 50, field.Bottom), review.Points.First());
                    Assert.True(review.Review.BoxX >= 28 && field.X > 100, "the picture grew to the left for the centred box");
                });
        }

        [Fact]
        public void RectangleBecomesAReviewPointInItsColour()
        {
            using (var editor = new Editor(Ui.Picture("frame.png", 800, 400)))
                Ui.Run(() =>
                {
                    // A purple 120×40 rectangle near the right side of an 800-wide picture; the
                    // review made from it should keep both its colour and bounds.
                    Mark frame = new Mark { Kind = "Rectangle", X = 560, Y = 160, W = 120, H = 40, ColorArgb = Color.Purple.ToArgb() };
                    editor.Doc.Marks.Add(frame); editor.Canvas.Selected = frame;
                    Ui.Answer(Fill("Framed", 2, false, "Create review point"));
                    // With the rectangle selected, pointFromFrame replaces it, so Single below
                    // finds only the new review mark.
                    Ui.Get<Button>(editor.Form, "pointFromFrame").PerformClick();
                    Mark review = editor.Doc.Marks.Single();
                    Assert.Equal("Review", review.Kind); Assert.Equal(Color.Purple.ToArgb(), review.ColorArgb);
                    Assert.Equal(frame.TargetBounds, review.TargetBounds);
                    // Placement 2 from this dialog puts the box to the left, its right edge 60
                    // units before the target's left edge.
                    Assert.Equal(review.TargetBounds.Left - 60, review.Review.BoxX + review.Review.BoxW);
                });
        }

        [Fact]
        public void DemonstrationPlacesThreePointsBesideTheTable()
        {
            using (var editor = new Editor())
            {
                Ui.Run(() => editor.Call("NewDemo"));
                Mark[] reviews = Reviews(editor);
                // NewDemo is expected to build a 1640×1000 picture with three numbered points.
                // Their boxes share column 1120 and stack downward without overlap, and each
                // connector ends on its box's left edge.
                Assert.Equal(new Size(1640, 1000), editor.Doc.Image.Size);
                Assert.Equal(new[] { "1", "2", "3" }, reviews.Select(m => m.Review.Number));
                Assert.All(reviews, m => Assert.Equal(1120, m.Review.BoxX));
                for (int i = 1; i < 3; i++) Assert.True(reviews[i].Review.BoxY > reviews[i - 1].Review.Bounds.Bottom);
                Assert.All(reviews, m => Assert.Equal(m.Review.Bounds.Left, m.Points.Last().X));
            }
        }

        [Fact]
        public void PlaceAndArrangeLayOutTheCommentBoxes()
        {
            using (var editor = new Editor())
                Ui.Run(() =>
                {
                    editor.Call("NewDemo");
                    // The width is saved so the test can check that undoing both steps restores
                    // it.
                    Mark first = Reviews(editor)[0]; int width = editor.Doc.Width;
                    editor.Canvas.SelectReview(first);
                    // Placement index 2 applied through the side panel is expected to put the box
                    // above its field, growing the picture upward.
                    Ui.Get<ComboBox>(editor.Form, "pointPlacement").SelectedIndex = 2;
                    Ui.Get<Button>(editor.Form, "pointPlace").PerformClick();
                    first = Reviews(editor)[0];
                    Assert.True(first.Review.Bounds.Bottom < first.TargetBounds.Top, "box above its field");
                    Assert.True(first.Review.BoxY >= 28, "the picture grew upwards to hold it");

                    // Arrange should line every box up in one column right of all targets, ordered
                    // by target top and spaced at least 26 units apart.
                    Ui.Get<Button>(editor.Form, "pointArrange").PerformClick();
                    Mark[] reviews = Reviews(editor).OrderBy(m => m.TargetBounds.Top).ToArray();
                    Assert.All(reviews, m => Assert.Equal(reviews[0].Review.BoxX, m.Review.BoxX));
                    Assert.All(reviews, m => Assert.True(m.Review.BoxX > m.TargetBounds.Right));
                    for (int i = 1; i < reviews.Length; i++) Assert.True(reviews[i].Review.BoxY >= reviews[i - 1].Review.Bounds.Bottom + 26);
                    // Two undos revert arrange and then place, so the width returns to its value
                    // from before placing.
                    Button undo = Ui.Get<Button>(editor.Form, "undo"); undo.PerformClick(); undo.PerformClick();
                    Assert.Equal(width, editor.Doc.Width);
                });
        }
    }
}
