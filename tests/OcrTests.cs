/*
 * Checks text recognition on a rendered strip of black text on white. OcrService.RecognizeAsync
 * must return the whole line along with one box per word. RedactionDetector.FindSensitiveBounds
 * must then turn those words into exactly two areas to hide: the e-mail address, and the phone
 * number, whose three digit groups are joined into a single box.
 */
using System.Drawing;
using System.Linq;
using Xunit;

namespace Renremex.Tests
{
    public class OcrTests
    {
        [Fact]
        public void ReadsTheWordsWithTheirBoxesAndTheAddressAndNumberAreFoundToHide()
        {
            OcrResult result = Ui.Run(() =>
            {
                using (var picture = new Bitmap(1500, 120))
                {
                    using (var g = Graphics.FromImage(picture))
                    using (var font = new Font("DejaVu Sans", 34, GraphicsUnit.Pixel))
                    { g.Clear(Color.White); g.DrawString("kontakt ola.nordmann@example.no eller 912 34 567", font, Brushes.Black, 20, 35); }
                    // Blocking on Result inside the using block keeps the bitmap alive until
                    // recognition has finished; the bitmap is disposed only when the lambda
                    // returns.
                    return OcrService.RecognizeAsync(picture).Result;
                }
            });
            Assert.Equal("kontakt ola.nordmann@example.no eller 912 34 567", result.Text.Trim());
            OcrWord address = result.Words.Single(w => w.Text == "ola.nordmann@example.no"), first = result.Words.Single(w => w.Text == "912"), last = result.Words.Single(w => w.Text == "567");
            // The text was drawn at y = 35 in a 34-pixel font, so the address box is expected to
            // start between 30 and 50 and to be between 20 and 45 pixels high.
            Assert.InRange(address.Bounds.Top, 30, 50); Assert.InRange(address.Bounds.Height, 20, 45);
            Assert.True(address.Bounds.Left > result.Words.Single(w => w.Text == "kontakt").Bounds.Right, "boxes in reading order");
            var hidden = RedactionDetector.FindSensitiveBounds(result.Words);
            Assert.Equal(2, hidden.Count);
            Assert.Contains(address.Bounds, hidden);
            // The phone number is expected as the union of its first and last group boxes, which
            // also spans the middle group.
            Assert.Contains(RectangleF.Union(first.Bounds, last.Bounds), hidden);
        }
    }
}
