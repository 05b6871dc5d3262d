/*
 * Covers exporting from a demo editor and reopening a saved project through the library. Export
 * runs twice, each time with the target file supplied through Ui.Answer(Ui.Files(...)); the checks
 * then read the PNG's pixels and the PDF's raw text. The second test saves a project straight into
 * ProjectStore.LibraryDirectory, checks LibraryForm's search filter, and opens the file in the
 * editor.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Renremex.Tests
{
    public class ProjectTests
    {
        [Fact]
        public void DemoExportsPngAndPdfWatermarkedAndAtMost1200Pixels()
        {
            string png = Ui.Temp("export.png"), pdf = Ui.Temp("export.pdf");
            // Output left from earlier runs is removed, so the checks only read files this test
            // wrote.
            File.Delete(png); File.Delete(pdf);
            using (var editor = new Editor(Ui.Picture("large.png", 2400, 1000)))
            {
                Ui.Answer(Ui.Files(png)); Assert.True((bool)editor.Call("Export"));
                Ui.Answer(Ui.Files(pdf)); Assert.True((bool)editor.Call("Export"));
            }
            using (var image = new Bitmap(png))
            {
                // The 2400 by 1000 picture is halved so its long side is 1200, which keeps its
                // 12:5 ratio.
                Assert.Equal(new Size(1200, 500), image.Size);
                Color bar = image.GetPixel(3, 497);
                Assert.True(bar.B > bar.R + 20 && bar.R < 120, "the demo note's bar along the bottom");
                // Above the green block the picture is white; the diagonal "DEMO EDITION" crosses it.
                Assert.Contains(Enumerable.Range(0, 600).SelectMany(x => new[] { image.GetPixel(x * 2, 10), image.GetPixel(x * 2, 40) }), c => c.ToArgb() != Color.White.ToArgb());
            }
            string text = Encoding.ASCII.GetString(File.ReadAllBytes(pdf));
            Assert.StartsWith("%PDF-1.4", text);
            // The page is 900 by 375 points, which is 1200 by 500 pixels at 72/96, while the
            // embedded image keeps its full 1200 by 500 pixels.
            Assert.Contains("/MediaBox [0 0 900 375]", text);
            Assert.Contains("/Width 1200 /Height 500", text);
        }

        [Fact]
        public void ProjectInTheLibraryIsListedAndOpensWithItsMarks()
        {
            Directory.CreateDirectory(ProjectStore.LibraryDirectory);
            string path;
            using (var doc = new SnipDocument())
            {
                doc.SetImage(new Bitmap(Ui.Picture("project.png", 500, 300))); doc.Title = "Quarterly report"; doc.Tags = "finance, q3";
                doc.Marks.Add(new Mark { Kind = "Arrow", X = 10, Y = 10, W = 100, H = 50 });
                doc.Marks.Add(ReviewLayout.Create(new RectangleF(200, 100, 80, 40), "1", "Check", "Totals", Color.Blue, 18, 3, "right"));
                // The file is named after doc.Id and placed inside the library folder.
                path = Path.Combine(ProjectStore.LibraryDirectory, doc.Id + ".klipp");
                ProjectStore.Save(doc, path);
            }
            Ui.Run(() =>
            {
                using (var library = new LibraryForm())
                {
                    library.Show();
                    Assert.Contains(Ui.All<Label>(library), l => l.Text == "Quarterly report");
                    // Filtering by one of the tags still lists the project, while unrelated text
                    // hides it.
                    Ui.All<TextBox>(library).First().Text = "finance";
                    Assert.Contains(Ui.All<Label>(library), l => l.Text == "Quarterly report");
                    Ui.All<TextBox>(library).First().Text = "nothing like it";
                    Assert.DoesNotContain(Ui.All<Label>(library), l => l.Text == "Quarterly report");
                }
            });
            using (var editor = new Editor())
            {
                // OpenPath is called on the UI thread, and the document is read afterwards from
                // the editor.
                Ui.Run(() => editor.Call("OpenPath", path));
                Assert.Equal("Quarterly report", editor.Doc.Title);
                Assert.Equal(new[] { "Arrow", "Review" }, editor.Doc.Marks.Select(m => m.Kind));
                Assert.Equal("Totals", editor.Doc.Marks[1].Review.Body);
                // pointPicker is read on the UI thread through Ui.Run.
                Assert.Equal(Ui.Run(() => Ui.Get<ComboBox>(editor.Form, "pointPicker").Items.Count), 2);
            }
        }
    }
}
