/*
 * Checks SnipDocument on its own, without a form. It covers the dimension limits in
 * ValidateDimensions and SetImage, the error Render throws when there is no picture, and undo/redo
 * restoring picture, marks, title and tags as one step. Filled supplies 40x30 bitmaps of one
 * colour, so restored pictures can be told apart by a single pixel.
 */
using System;
using System.Drawing;
using Xunit;

namespace Renremex.Tests
{
    public class DocumentTests
    {
        static Bitmap Filled(Color color)
        {
            var bitmap = new Bitmap(40, 30);
            using (var g = Graphics.FromImage(bitmap)) g.Clear(color);
            return bitmap;
        }

        [Fact]
        public void DimensionsMustStayUnder32768PerSideAnd80Megapixels()
        {
            // Zero on either side, 32768 on either side and 10000x8000 (80,000,000 pixels) must
            // all be rejected.
            foreach (var size in new[] { new Size(0, 10), new Size(10, 0), new Size(32768, 1), new Size(1, 32768), new Size(10000, 8000) })
                Assert.Throws<ArgumentException>(() => SnipDocument.ValidateDimensions(size.Width, size.Height));
            SnipDocument.ValidateDimensions(32767, 1);
            SnipDocument.ValidateDimensions(1, 32767);
            // 8000x9999 is 79,992,000 pixels, just under the 80 million of the rejected size.
            SnipDocument.ValidateDimensions(8000, 9999);

            using (var doc = new SnipDocument())
            {
                Bitmap kept = Filled(Color.Red);
                doc.SetImage(kept);
                // A rejected or null picture leaves the earlier bitmap set, which is checked by
                // reference below.
                using (var wide = new Bitmap(32768, 1)) Assert.Throws<ArgumentException>(() => doc.SetImage(wide));
                Assert.Throws<ArgumentNullException>(() => doc.SetImage(null));
                Assert.Same(kept, doc.Image);
            }
        }

        [Fact]
        public void RenderNeedsAPicture()
        {
            using (var doc = new SnipDocument())
                Assert.Equal("Dokumentet har ikke noe bilde.", Assert.Throws<InvalidOperationException>(() => doc.Render()).Message);
        }

        [Fact]
        public void UndoAndRedoRestorePictureMarksTitleAndTags()
        {
            using (var doc = new SnipDocument())
            {
                Assert.False(doc.Undo()); Assert.False(doc.Redo());
                Bitmap red = Filled(Color.Red), blue = Filled(Color.Blue);
                doc.SetImage(red); doc.Marks.Add(new Mark { X = 5 }); doc.Title = "Første"; doc.Tags = "a";
                // SaveUndo records the state at the moment of the call; the changes that follow
                // become what Redo returns to.
                doc.SaveUndo();
                doc.SetImage(blue); doc.Marks[0].X = 9; doc.Marks.Add(new Mark()); doc.Title = "Andre"; doc.Tags = "b";

                Assert.True(doc.Undo());
                Assert.Same(red, doc.Image);
                Assert.Equal(Color.Red.ToArgb(), doc.Image.GetPixel(3, 3).ToArgb());   // kept alive while the step held it
                Assert.Equal(new object[] { 1, 5f, "Første", "a" }, new object[] { doc.Marks.Count, doc.Marks[0].X, doc.Title, doc.Tags });
                // Only one step was saved, so a second Undo reports false and changes nothing.
                Assert.False(doc.Undo());

                Assert.True(doc.Redo());
                Assert.Same(blue, doc.Image);
                Assert.Equal(Color.Blue.ToArgb(), doc.Image.GetPixel(3, 3).ToArgb());
                Assert.Equal(new object[] { 2, 9f, "Andre", "b" }, new object[] { doc.Marks.Count, doc.Marks[0].X, doc.Title, doc.Tags });
                Assert.False(doc.Redo());

                Assert.True(doc.Undo());
                doc.SaveUndo();                                                    // a new step clears redo
                Assert.False(doc.CanRedo); Assert.False(doc.Redo());
            }
        }
    }
}
