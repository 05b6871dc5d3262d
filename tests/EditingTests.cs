/*
 * Exercises the editor window end to end. It covers opening a picture given at start, the blank
 * canvas, every drawing tool, rendering of each mark kind, the select tool, crop with undo/redo,
 * the image menu operations and the step-guide builder. Mouse input is given in picture pixels
 * multiplied by canvas.Zoom, so the asserted mark positions are in picture pixels whatever zoom
 * the canvas chose. Dialogs are answered in advance with Ui.Answer, in the order the code opens
 * them.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Renremex.Tests
{
    public class EditingTests
    {
        /// <summary>
        /// Presses the button stored under kind in the form's private toolButtons dictionary, which
        /// selects that tool.
        /// </summary>
        static void Tool(Editor editor, string kind) { Ui.Get<Dictionary<string, Button>>(editor.Form, "toolButtons")[kind].PerformClick(); }

        [Fact]
        public void OpensThePictureGivenAtStart()
        {
            using (var editor = new Editor(Ui.Picture("start.png", 640, 400)))
            {
                Assert.Equal(new Size(640, 400), editor.Doc.Image.Size);
                Assert.Equal("start", editor.Doc.Title);
                // (100,60) is expected to be dark green in the generated picture, proving the
                // file's pixels were loaded and not just its size.
                Assert.Equal(Color.DarkGreen.ToArgb(), editor.Doc.Image.GetPixel(100, 60).ToArgb());
            }
        }

        [Fact]
        public void StartsWithAnEmptyCanvasAndMakesABlankOne()
        {
            using (var editor = new Editor())
            {
                // Without a picture the editor starts on a 1200x760 canvas; NewBlank takes its
                // width and height from the queued number dialog and fills the new canvas white.
                Assert.Equal(new Size(1200, 760), editor.Doc.Image.Size);
                Ui.Answer(Ui.Numbers(300, 200));
                editor.Call("NewBlank");
                Assert.Equal(new Size(300, 200), editor.Doc.Image.Size);
                Assert.Equal(Color.White.ToArgb(), editor.Doc.Image.GetPixel(150, 100).ToArgb());
            }
        }

        [Fact]
        public void EachToolMakesItsMark()
        {
            using (var editor = new Editor(Ui.Picture("tools.png", 800, 500)))
                Ui.Run(() =>
                {
                    EditorCanvas canvas = editor.Canvas; float z = canvas.Zoom;
                    string[] dragged = { "Rectangle", "Ellipse", "Arrow", "Line", "Highlight", "Blur", "Redact", "Magnify" };
                    // Each dragged tool gets its own row, 50 picture pixels lower: tool i is
                    // dragged from (20, 20+50i) to (200, 60+50i), so every mark is 180x40.
                    for (int i = 0; i < dragged.Length; i++) { Tool(editor, dragged[i]); Ui.Drag(canvas, 20 * z, (20 + i * 50) * z, 200 * z, (60 + i * 50) * z); }
                    // The pen stroke is a press, three moves and a release. The moves are at x
                    // 320, 340 and 380, with y = 300 + x/10 in integers, giving 332, 334 and 338.
                    // The finished mark holds 4 points.
                    Tool(editor, "Pen"); Ui.Mouse(canvas, "MouseDown", 300 * z, 300 * z); foreach (int x in new[] { 320, 340, 380 }) Ui.Mouse(canvas, "MouseMove", x * z, (300 + x / 10) * z); Ui.Mouse(canvas, "MouseUp", 380 * z, 338 * z);
                    // Text and Callout open a text dialog on click, so the answer is queued before
                    // the tool is chosen.
                    Ui.Answer(Ui.Text("Note")); Tool(editor, "Text"); Ui.Mouse(canvas, "MouseDown", 400 * z, 40 * z); Ui.Mouse(canvas, "MouseUp", 400 * z, 40 * z);
                    Ui.Answer(Ui.Text("Look here")); Tool(editor, "Callout"); Ui.Mouse(canvas, "MouseDown", 400 * z, 120 * z); Ui.Mouse(canvas, "MouseUp", 400 * z, 120 * z);
                    // The first Stamp click opens a dialog whose first text box is read and then
                    // cancelled, and no mark is made. The second click is answered with "OK" and
                    // adds the single stamp.
                    string offered = null; Ui.Answer(f => { offered = Ui.All<TextBox>(f).First().Text; Ui.Click("Cancel")(f); });
                    Tool(editor, "Stamp"); Ui.Mouse(canvas, "MouseDown", 600 * z, 40 * z); Ui.Mouse(canvas, "MouseUp", 600 * z, 40 * z);
                    Ui.Answer(Ui.Text("OK")); Ui.Mouse(canvas, "MouseDown", 600 * z, 40 * z); Ui.Mouse(canvas, "MouseUp", 600 * z, 40 * z);
                    Assert.Equal("✓", offered);
                    // Step marks number themselves in the order placed, here "1" and "2".
                    Tool(editor, "Step"); foreach (int x in new[] { 500, 560 }) { Ui.Mouse(canvas, "MouseDown", x * z, 400 * z); Ui.Mouse(canvas, "MouseUp", x * z, 400 * z); }
                    List<Mark> marks = editor.Doc.Marks;
                    Assert.Equal(dragged.Concat(new[] { "Pen", "Text", "Callout", "Stamp", "Step", "Step" }), marks.Select(m => m.Kind));
                    // Index 9 onward holds Text, Callout, Stamp and the two Steps, after the eight
                    // dragged marks and the pen.
                    Assert.Equal(new[] { "Note", "Look here", "OK", "1", "2" }, marks.Skip(9).Select(m => m.Text));
                    Assert.Equal(4, marks[8].Points.Count);
                    // The magnifier was dragged in row 7, y 370 to 410. Its W of 360 is twice the
                    // 180 dragged, and its source point (110,390) is the centre of the drag.
                    Mark magnifier = marks[7]; Assert.Equal(360, magnifier.W, 0); Assert.Equal(new PointF(110, 390), magnifier.Points[0]);
                    // The Arrow in row 2 spans (20,120) to (200,160), giving target bounds of
                    // 180x40.
                    Assert.Equal(new RectangleF(20, 120, 180, 40), marks[2].TargetBounds);
                    Assert.Equal(canvas.MarkColor.ToArgb(), marks[0].ColorArgb);
                    // Right-click with Select / move sets a selected callout's pointer and a magnifier's source.
                    Tool(editor, "Select");
                    // With Select active, each chosen mark is right-clicked at (700,450), and its
                    // first point must move there.
                    foreach (Mark pointed in new[] { marks[10], magnifier }) { canvas.Selected = pointed; Ui.Mouse(canvas, "MouseDown", 700 * z, 450 * z, MouseButtons.Right); Assert.Equal(new PointF(700, 450), pointed.Points[0]); }
                });
        }

        [Fact]
        public void RenderDrawsEveryKindOverThePicture()
        {
            Ui.Run(() =>
            {
                using (var doc = new SnipDocument())
                {
                    var picture = new Bitmap(600, 300);
                    using (var g = Graphics.FromImage(picture)) { g.Clear(Color.White); for (int x = 0; x < 200; x += 2) g.DrawLine(Pens.Black, x, 0, x, 300); g.FillRectangle(Brushes.Black, 230, 130, 5, 20); }
                    doc.SetImage(picture);
                    int red = Color.Red.ToArgb();
                    // Each mark sits over a known part of the picture: stripes cover x 0 to 198
                    // and a black block covers x 230 to 235, y 130 to 150, so every assertion
                    // below can tell the mark's effect from the background.
                    doc.Marks.Add(new Mark { Kind = "Redact", X = 10, Y = 10, W = 40, H = 40, ColorArgb = red });
                    doc.Marks.Add(new Mark { Kind = "Highlight", X = 60, Y = 10, W = 40, H = 40, ColorArgb = Color.Yellow.ToArgb() });
                    doc.Marks.Add(new Mark { Kind = "Blur", X = 108, Y = 12, W = 48, H = 48 });
                    doc.Marks.Add(new Mark { Kind = "Rectangle", X = 10, Y = 100, W = 60, H = 40, ColorArgb = red, Stroke = 4 });
                    doc.Marks.Add(new Mark { Kind = "Ellipse", X = 100, Y = 100, W = 60, H = 40, ColorArgb = red, Filled = true });
                    doc.Marks.Add(new Mark { Kind = "Magnify", X = 200, Y = 100, W = 80, H = 80, Points = { new PointF(240, 140) } });
                    Mark review = ReviewLayout.Create(new RectangleF(20, 200, 60, 30), "7", "Title", "Body", Color.Blue, 14, 2, "right");
                    doc.Marks.Add(review);
                    using (Bitmap image = doc.Render())
                    {
                        Assert.Equal(red, image.GetPixel(30, 30).ToArgb());
                        Color light = image.GetPixel(61, 30), dark = image.GetPixel(60, 30);
                        Assert.True(light.R > 200 && light.B < 200 && dark.R < 120 && dark.B < 60, "translucent yellow over both stripes");
                        // Inside the blur two points on different stripes come out equal and not
                        // black, showing the stripes were smoothed together.
                        Assert.Equal(image.GetPixel(109, 13), image.GetPixel(119, 23));
                        Assert.NotEqual(Color.Black.ToArgb(), image.GetPixel(109, 13).ToArgb());
                        // A stroked rectangle is red on its left edge at x 10 but not inside at x
                        // 40, while the filled ellipse is red at its centre (130,120).
                        Assert.Equal(red, image.GetPixel(10, 120).ToArgb()); Assert.NotEqual(red, image.GetPixel(40, 120).ToArgb());
                        Assert.Equal(red, image.GetPixel(130, 120).ToArgb());
                        // 2x around the source centre (240,140): the block at x 230-235 shows at x 220-230.
                        Assert.True(image.GetPixel(225, 140).R < 60 && image.GetPixel(233, 140).R > 200, "magnified 2x");
                        Assert.Equal(Color.Blue.ToArgb(), image.GetPixel((int)review.Review.TargetBadgeX, (int)review.Review.TargetBadgeY + 12).ToArgb());
                        Assert.Equal(Color.White.ToArgb(), image.GetPixel((int)review.Review.Bounds.Right - 5, (int)review.Review.Bounds.Bottom - 5).ToArgb());
                        Assert.Equal(Color.Blue.ToArgb(), image.GetPixel((int)(review.Points[0].X + 20), (int)review.Points[0].Y).ToArgb());
                    }
                }
            });
        }

        [Fact]
        public void SelectToolMovesEditsRestylesRelayersAndDeletes()
        {
            using (var editor = new Editor(Ui.Picture("select.png", 600, 400)))
                Ui.Run(() =>
                {
                    EditorCanvas canvas = editor.Canvas; float z = canvas.Zoom;
                    Tool(editor, "Rectangle"); Ui.Drag(canvas, 10 * z, 10 * z, 110 * z, 60 * z);
                    Ui.Answer(Ui.Text("First")); Tool(editor, "Text"); Ui.Mouse(canvas, "MouseDown", 300 * z, 200 * z); Ui.Mouse(canvas, "MouseUp", 300 * z, 200 * z);
                    Mark frame = editor.Doc.Marks[0], text = editor.Doc.Marks[1];
                    // The drag starts on the rectangle at (10,30) and moves by (50,100), so its
                    // top-left goes from (10,10) to (60,110).
                    Tool(editor, "Select"); Ui.Drag(canvas, 10 * z, 30 * z, 60 * z, 130 * z);
                    Assert.Same(frame, canvas.Selected); Assert.Equal(new PointF(60, 110), new PointF(frame.X, frame.Y));
                    // Double-clicking near the text mark's anchor at (300,200) with Select reopens
                    // its text dialog, which takes the queued "Second".
                    Ui.Answer(Ui.Text("Second")); Ui.Mouse(canvas, "MouseDoubleClick", 305 * z, 205 * z);
                    Assert.Equal("Second", text.Text);
                    // The style controls are found by their maxima, 30 for stroke width and 150
                    // for font size, and the colour button by its exact colour. Changing them
                    // restyles the selected text mark.
                    Ui.All<NumericUpDown>(editor.Form).First(n => n.Maximum == 30).Value = 9; Ui.All<CheckBox>(editor.Form).First(b => b.Text == "Filled shape").Checked = true;
                    Ui.All<NumericUpDown>(editor.Form).First(n => n.Maximum == 150).Value = 40;
                    Ui.All<Button>(editor.Form).First(b => b.BackColor == Color.FromArgb(68, 119, 220)).PerformClick();
                    Assert.Equal(new object[] { 9f, true, 40f, Color.FromArgb(68, 119, 220).ToArgb() }, new object[] { text.Stroke, text.Filled, text.FontSize, text.ColorArgb });
                    // ChangeLayer(false) moves the selected mark toward the start of Marks, here
                    // from index 1 to 0.
                    canvas.ChangeLayer(false); Assert.Same(text, editor.Doc.Marks[0]);
                    canvas.DeleteSelected(); Assert.Equal(new[] { frame }, editor.Doc.Marks);
                    // A press on an empty part of the picture clears the selection.
                    Ui.Mouse(canvas, "MouseDown", 500 * z, 350 * z); Assert.Null(canvas.Selected);
                });
        }

        [Fact]
        public void CropAndEveryEditUndoAndRedo()
        {
            using (var editor = new Editor(Ui.Picture("crop.png", 600, 400)))
                Ui.Run(() =>
                {
                    EditorCanvas canvas = editor.Canvas; float z = canvas.Zoom;
                    Tool(editor, "Ellipse"); Ui.Drag(canvas, 200 * z, 200 * z, 300 * z, 300 * z);
                    // Cropping from (100,100) to (400,350) leaves 300x250 and shifts marks by
                    // (-100,-100), so the ellipse at (200,200) ends at (100,100).
                    Tool(editor, "Crop"); Ui.Drag(canvas, 100 * z, 100 * z, 400 * z, 350 * z);
                    Assert.Equal(new Size(300, 250), editor.Doc.Image.Size);
                    Assert.Equal(new PointF(100, 100), new PointF(editor.Doc.Marks[0].X, editor.Doc.Marks[0].Y));
                    Button undo = Ui.Get<Button>(editor.Form, "undo"), redo = Ui.Get<Button>(editor.Form, "redo");
                    // The first Undo restores the uncropped picture and the ellipse's old offset;
                    // the second removes the ellipse, leaving nothing to undo.
                    undo.PerformClick(); Assert.Equal(600, editor.Doc.Width); Assert.Equal(200, editor.Doc.Marks[0].X);
                    undo.PerformClick(); Assert.Empty(editor.Doc.Marks); Assert.False(undo.Enabled);
                    // Redo reapplies both steps in order and is then disabled.
                    redo.PerformClick(); redo.PerformClick(); Assert.Equal(300, editor.Doc.Width); Assert.Single(editor.Doc.Marks); Assert.False(redo.Enabled);
                });
        }

        [Fact]
        public void ImageMenuExtendsResizesRotatesCutsBordersAndCombines()
        {
            string other = Ui.Picture("right.png", 100, 80);
            using (var editor = new Editor(Ui.Picture("image.png", 400, 200)))
            {
                Ui.Run(() => editor.Doc.Marks.Add(new Mark { Kind = "Rectangle", X = 40, Y = 20, W = 100, H = 50 }));
                Ui.Answer(Ui.Numbers(100, 50)); editor.Call("ExtendCanvas");
                Assert.Equal(new Size(500, 250), editor.Doc.Image.Size);
                // Resizing 500x250 to 250x125 halves everything, so the rectangle at (40,20)
                // 100x50 becomes (20,10) 50x25. This also shows that extending left the mark in
                // place.
                Ui.Answer(Ui.Numbers(250, 125)); editor.Call("ResizeImage");
                Mark mark = editor.Doc.Marks[0]; Assert.Equal(new RectangleF(20, 10, 50, 25), mark.TargetBounds);
                // Rotating swaps the sides to 125x250 and drops all marks.
                editor.Call("RotateImage");
                Assert.Equal(new Size(125, 250), editor.Doc.Image.Size); Assert.Empty(editor.Doc.Marks);
                // CutOut with 100 and 50 keeps the width and takes 50 rows off the height, from
                // 250 to 200.
                Ui.Answer(Ui.Numbers(100, 50)); editor.Call("CutOut");
                Assert.Equal(new Size(125, 200), editor.Doc.Image.Size);
                Ui.Answer(Ui.Numbers(10)); editor.Call("AddBorder");
                // A 10-pixel border adds one mark 5 pixels in from each side: 125-10 = 115 by
                // 200-10 = 190.
                Assert.Equal(new RectangleF(5, 5, 115, 190), editor.Doc.Marks.Single().TargetBounds);
                Ui.Answer(Ui.Files(other)); editor.Call("Combine");
                // Combining puts the other picture to the right after a 24-pixel gap, giving a
                // width of 125 + 24 + 100 and keeping the 200 height, and clears the marks.
                Assert.Equal(new Size(125 + 24 + 100, 200), editor.Doc.Image.Size); Assert.Empty(editor.Doc.Marks);
                // Pixel (164,12) lies in the added picture, 15 pixels in from its left edge at x
                // 149.
                Assert.Equal(Color.DarkGreen.ToArgb(), editor.Doc.Image.GetPixel(149 + 15, 12).ToArgb());
            }
        }

        [Fact]
        public void GuideStacksTheChosenPicturesWithTheirSteps()
        {
            string first = Ui.Picture("guide1.png", 2144, 300), second = Ui.Picture("guide2.png", 300, 200);
            using (var editor = new Editor())
            {
                // Answers in order: the two files, the guide title, then one step text per
                // picture.
                Ui.Answer(Ui.Files(first, second)); Ui.Answer(Ui.Text("Guide")); Ui.Answer(Ui.Text("Open the menu")); Ui.Answer(Ui.Text("Click save"));
                editor.Call("CreateGuide");
                Assert.Equal("Guide", editor.Doc.Title);
                // Height is 140 plus one block per picture of 100 + picture height + 40. The
                // 2144x300 picture appears 150 high, half its size, while the 300x200 one keeps
                // its 200.
                Assert.Equal(new Size(1200, 140 + (100 + 150 + 40) + (100 + 200 + 40)), editor.Doc.Image.Size);
            }
        }
    }
}
