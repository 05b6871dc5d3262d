/*
 * Exercises ProjectStore.Save and ProjectStore.Load on .klipp files, which are JSON that
 * JavaScriptSerializer reads back as nested dictionaries and object arrays. A round trip must keep
 * the metadata, every mark and the rendered pixels. Project saves a small valid document, lets a
 * test edit the raw dictionary, and writes the result back, so each Load case starts from a valid
 * file with exactly one change. The tests pin the limits Load accepts, the defaults it fills in,
 * the exact message of each refusal, and the rule that Save writes nothing when a review is
 * invalid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;
using D = System.Collections.Generic.Dictionary<string, object>;

namespace Renremex.Tests
{
    public class ProjectStoreTests
    {
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue because the files carry the encoded image and up
        /// to 20000 marks, which is far above the serializer's default limit.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// The GUID prefix gives every call its own file in the temp folder, so tests never share a
        /// path.
        /// </summary>
        static string Fresh(string name) { return Ui.Temp(Guid.NewGuid().ToString("N") + "-" + name); }

        static SnipDocument Document()
        {
            var image = new Bitmap(240, 160);
            using (var g = Graphics.FromImage(image)) { g.Clear(Color.White); g.FillRectangle(Brushes.DarkGreen, 20, 20, 90, 60); g.FillEllipse(Brushes.Orange, 120, 70, 80, 60); }
            var doc = new SnipDocument { Title = "Rapport", Tags = "a, b" };
            doc.SetImage(image);
            return doc;
        }

        /// <summary>
        /// Every document gets this same review. In files made by Project it is the second mark,
        /// which is the one Point and Connector index into.
        /// </summary>
        static Mark Review() { return ReviewLayout.Create(new RectangleF(30, 30, 40, 20), "7", "Felt", "Kommentar", Color.Blue, 14, 2, "below"); }

        [Fact]
        public void RoundTripKeepsEveryMarkKindAndRendersTheSame()
        {
            string path = Fresh("all.klipp");
            using (SnipDocument doc = Document())
            {
                // Covers all thirteen plain kinds. H runs from -25 up to 23, so negative heights
                // must survive the round trip, and ColorArgb keeps an alpha of 200 in its top
                // byte.
                string[] kinds = { "Rectangle", "Ellipse", "Arrow", "Line", "Text", "Callout", "Step", "Highlight", "Pen", "Blur", "Redact", "Magnify", "Stamp" };
                for (int i = 0; i < kinds.Length; i++)
                    doc.Marks.Add(new Mark { Kind = kinds[i], X = 5 + i * 15, Y = 10 + i * 9, W = 40, H = i * 4 - 25, Text = "T" + i, ColorArgb = 200 << 24 | i * 9000, Stroke = 1 + i, FontSize = 9 + i,
                        Filled = i % 2 == 0, Points = new List<PointF> { new PointF(i, 2 * i + 0.5f), new PointF(100 - i, 90) } });
                doc.Marks.Add(Review());
                ProjectStore.Save(doc, path);
                using (SnipDocument loaded = ProjectStore.Load(path))
                using (Bitmap a = doc.Render())
                using (Bitmap b = loaded.Render())
                {
                    Assert.Equal(new object[] { doc.Id, doc.Title, doc.Tags, doc.Created }, new object[] { loaded.Id, loaded.Title, loaded.Tags, loaded.Created });
                    // Marks are compared through their serialized JSON, so every public field
                    // counts without needing a custom equality check.
                    Assert.Equal(doc.Marks.Select(Json.Serialize), loaded.Marks.Select(Json.Serialize));
                    // Compares the two renders pixel by pixel; a single differing pixel fails the
                    // test.
                    for (int y = 0; y < a.Height; y++) for (int x = 0; x < a.Width; x++) Assert.Equal(a.GetPixel(x, y), b.GetPixel(x, y));
                }
            }
            File.Delete(path);
        }

        static object[] Marks(D p) { return (object[])p["Marks"]; }
        static D Plain(D p) { return (D)Marks(p)[0]; }
        static D Point(D p) { return (D)((D)Marks(p)[1])["Review"]; }
        /// <summary>
        /// Replaces the review's connector with n copies of its first point, which lets a test
        /// probe the point count Load allows.
        /// </summary>
        static void Connector(D p, int n) { var mark = (D)Marks(p)[1]; mark["Points"] = Enumerable.Repeat(((object[])mark["Points"])[0], n).ToArray(); }

        /// <summary>A saved project with a plain mark and a review, changed as given and written to a fresh file.</summary>
        static string Project(Action<D> change)
        {
            string path = Fresh("case.klipp");
            using (SnipDocument doc = Document()) { doc.Marks.Add(new Mark { Points = new List<PointF> { new PointF(1, 1) } }); doc.Marks.Add(Review()); ProjectStore.Save(doc, path); }
            // Deserializing into plain dictionaries lets a change store values of any type,
            // including strings where numbers belong.
            var project = (D)Json.DeserializeObject(File.ReadAllText(path)); change(project);
            File.WriteAllText(path, Json.Serialize(project)); return path;
        }

        [Fact]
        public void LoadFillsMissingFieldsClampsSizesAndAcceptsTheLimits()
        {
            string path = Project(p =>
            {
                // An unparseable Id is replaced by a new 32-digit hex Id, and null Title and Tags
                // are replaced by defaults.
                p["Id"] = "nonsense"; p["Title"] = null; p["Tags"] = null;
                // Each value sits exactly at its limit: a 64-digit number, a 1024-character title,
                // a 20000-character body and 2048 connector points. One more of each is refused in
                // the next test.
                Point(p)["Number"] = new string('9', 64); Point(p)["Title"] = new string('t', 1024); Point(p)["Body"] = new string('b', 20000); Connector(p, 2048);
                // Together with the two existing marks, the 19998 pens make exactly 20000 marks,
                // the most Load accepts. Each pen carries out-of-range sizes and nulls that Load
                // must repair.
                p["Marks"] = Marks(p).Concat(Enumerable.Repeat(new D { { "Kind", "Pen" }, { "X", 999999 }, { "Stroke", 500 }, { "FontSize", 1 }, { "Points", null }, { "Text", null } }, 19998)).ToArray();
            });
            using (SnipDocument loaded = ProjectStore.Load(path))
            {
                Assert.Matches("^[0-9a-f]{32}$", loaded.Id);
                Assert.Equal(new[] { "Uten navn", "" }, new[] { loaded.Title, loaded.Tags });
                Assert.Equal(20000, loaded.Marks.Count);
                Mark pen = loaded.Marks.Last();
                // A stroke of 500 is clamped to 60, a FontSize of 1 is raised to 6, null Points
                // become an empty list, and null Text becomes an empty string.
                Assert.Equal(new object[] { 60f, 6f, 0, "" }, new object[] { pen.Stroke, pen.FontSize, pen.Points.Count, pen.Text });
            }
            // A null Marks array loads as an empty list rather than failing.
            File.Delete(path); path = Project(p => p["Marks"] = null);
            using (SnipDocument loaded = ProjectStore.Load(path)) Assert.Empty(loaded.Marks);
            File.Delete(path);
        }

        [Fact]
        public void LoadRefusesEachBadFileWithItsOwnMessage()
        {
            string notProject = "Dette er ikke en støttet prosjektfil for RenvoRio Snipping tool.", badMark = "Prosjektet inneholder ugyldige markeringer.",
                badPoints = "Prosjektet inneholder ugyldige tegnepunkter.", badArea = "Prosjektet inneholder et ugyldig kommentarområde eller forbindelseslinje.",
                badText = "Et datapunkt har ugyldig nummer eller for lang kommentar.";
            // Each case builds a fresh file with one change, requires an InvalidDataException
            // carrying exactly the given message, and then deletes the file.
            Action<string, Action<D>> refuses = (message, change) => { string path = Project(change); Assert.Equal(message, Assert.Throws<InvalidDataException>(() => ProjectStore.Load(path)).Message); File.Delete(path); };
            // A wrong Format and a wrong Version both get the same not-a-project message.
            refuses(notProject, p => p["Format"] = "Klipp");
            refuses(notProject, p => p["Version"] = 2);
            refuses("Prosjektfilen mangler bilde.", p => p["ImagePng"] = "");
            // A non-empty ImagePng that does not open as an image gets its own message, separate
            // from the one for an empty value.
            refuses("Bildet i prosjektfilen kunne ikke åpnes.", p => p["ImagePng"] = "AQID");
            // 20001 marks is one past the count that was accepted above.
            refuses("Prosjektfilen har for mange markeringer.", p => p["Marks"] = Enumerable.Repeat(Plain(p), 20001).ToArray());
            refuses(badMark, p => Plain(p)["X"] = "NaN");
            // An H of 1000000 is refused, even though the pens' X of 999999 above did not stop the
            // load.
            refuses(badMark, p => Plain(p)["H"] = 1000000);
            refuses(badMark, p => Marks(p)[0] = null);
            refuses("Prosjektet inneholder et ukjent merkeverktøy.", p => Plain(p)["Kind"] = "Laser");
            refuses(badPoints, p => ((object[])Plain(p)["Points"])[0] = new D { { "X", "Infinity" } });
            refuses(badPoints, p => ((object[])Plain(p)["Points"])[0] = null);
            refuses(badArea, p => ((D)Marks(p)[1])["Review"] = null);
            refuses(badArea, p => Point(p)["BoxW"] = 0.5);
            refuses(badArea, p => Point(p)["BadgeSize"] = 0);
            refuses(badArea, p => Point(p)["CommentBadgeY"] = "NaN");
            // Connector counts of 1 and 2049 fall just outside the range of 2 to 2048 that Load
            // accepts.
            refuses(badArea, p => Connector(p, 1));
            refuses(badArea, p => Connector(p, 2049));
            // A blank number is refused, as is one character past each limit used in the accepting
            // test.
            refuses(badText, p => Point(p)["Number"] = " ");
            refuses(badText, p => Point(p)["Number"] = new string('9', 65));
            refuses(badText, p => Point(p)["Title"] = new string('t', 1025));
            refuses(badText, p => Point(p)["Body"] = new string('b', 20001));

            string huge = Fresh("huge.klipp");
            // SetLength makes the file one byte over 256 MB without writing any data, and Load
            // must refuse it with the size message.
            using (var stream = File.Create(huge)) stream.SetLength(256L * 1024 * 1024 + 1);
            Assert.Equal("Prosjektfilen er for stor (maksimalt 256 MB).", Assert.Throws<InvalidDataException>(() => ProjectStore.Load(huge)).Message);
            File.Delete(huge);
        }

        [Fact]
        public void SaveRefusesAnInvalidReviewWithoutWritingTheFile()
        {
            string path = Fresh("refused.klipp");
            using (SnipDocument doc = Document())
            {
                // An empty review number makes Save throw before the file is created.
                Mark mark = Review(); mark.Review.Number = ""; doc.Marks.Add(mark);
                Assert.Throws<InvalidDataException>(() => ProjectStore.Save(doc, path));
            }
            Assert.False(File.Exists(path));
            // A document with no image is refused by Save with an InvalidOperationException
            // instead.
            Assert.Throws<InvalidOperationException>(() => ProjectStore.Save(new SnipDocument(), path));
        }
    }
}
