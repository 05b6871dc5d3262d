/*
 * Stores an annotated screenshot as a JSON project file and reads it back. Saving encodes the
 * image as PNG, then Base64, and puts it next to the list of marks. Loading reverses this and
 * checks every field before it builds a SnipDocument. Every file is written through AtomicWrite,
 * which writes a temporary file beside the target and then swaps it in. ExportPdf writes a
 * one-page PDF by hand with the image embedded as a JPEG. ToData and FromData convert the marks
 * and share the ValidateReview and Finite checks. WindowChoice pairs a window handle with a title,
 * and the title is what a list displays.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace Renremex
{
    // Native Renremex-prosjekt. PNG-kilden og alle markeringene lagres,
    // slik at prosjektet kan åpnes og redigeres igjen.
    public static class ProjectStore
    {
        /// <summary>
        /// The path sits under the user's local application data folder. It is only built here:
        /// nothing in this getter creates the directory.
        /// </summary>
        public static string LibraryDirectory
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "RenvoRio AS", "Snipping tool", "Library");
            }
        }

        /// <summary>
        /// Review marks are validated inside ToData, so a document with bad review data throws
        /// before any file is touched. Created is written in round-trip "o" format, which Load
        /// parses back with RoundtripKind.
        /// </summary>
        public static void Save(SnipDocument document, string path)
        {
            if (document == null || document.Image == null) throw new InvalidOperationException("Det finnes ikke noe bilde å lagre.");
            var project = new ProjectData
            {
                Format = "Renremex", Version = 1, Id = document.Id, Title = document.Title, Tags = document.Tags,
                Created = document.Created.ToString("o", CultureInfo.InvariantCulture),
                ImagePng = Convert.ToBase64String(BitmapBytes(document.Image)),
                Marks = document.Marks.Select(ToData).ToList()
            };
            string json = Serializer().Serialize(project);
            AtomicWrite(path, new UTF8Encoding(false).GetBytes(json));
        }

        /// <summary>
        /// The file size is checked before the text is read, so a file larger than 256 MB is
        /// refused without being loaded into memory. Any serializer failure is wrapped as
        /// InvalidDataException, so callers can catch a single exception type.
        /// </summary>
        public static SnipDocument Load(string path)
        {
            var fi = new FileInfo(path);
            if (!fi.Exists) throw new FileNotFoundException("Prosjektfilen finnes ikke.", path);
            if (fi.Length > 256L * 1024 * 1024) throw new InvalidDataException("Prosjektfilen er for stor (maksimalt 256 MB).");
            ProjectData project;
            try { project = Serializer().Deserialize<ProjectData>(File.ReadAllText(path, Encoding.UTF8)); }
            catch (Exception ex) { throw new InvalidDataException("Prosjektfilen kunne ikke leses.", ex); }
            // Only Format "Renremex" with Version 1 is accepted; any other version is refused
            // rather than read partly.
            if (project == null || project.Format != "Renremex" || project.Version != 1)
                throw new InvalidDataException("Dette er ikke en støttet prosjektfil for RenvoRio Snipping tool.");
            if (string.IsNullOrEmpty(project.ImagePng)) throw new InvalidDataException("Prosjektfilen mangler bilde.");
            // A null Marks list is allowed and keeps the SnipDocument's own default list. More
            // than 20000 marks are refused.
            if (project.Marks != null && project.Marks.Count > 20000) throw new InvalidDataException("Prosjektfilen har for mange markeringer.");
            Bitmap image;
            // Both a Base64 error and an image decode error end up as the same
            // InvalidDataException.
            try { image = BitmapFromBytes(Convert.FromBase64String(project.ImagePng)); }
            catch (Exception ex) { throw new InvalidDataException("Bildet i prosjektfilen kunne ikke åpnes.", ex); }
            var doc = new SnipDocument();
            // From here on, any failure (for example FromData rejecting a mark) disposes the
            // half-built document and rethrows the original exception.
            try
            {
                doc.SetImage(image);
                DateTime created;
                // If Created is missing or cannot be parsed, the file's creation time is used
                // instead.
                doc.Created = DateTime.TryParse(project.Created, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out created) ? created : fi.CreationTime;
                Guid id;
                // A valid id in any Guid form is stored again as 32 hex digits without hyphens. A
                // missing or invalid id gets a fresh Guid.
                doc.Id = Guid.TryParse(project.Id, out id) ? id.ToString("N") : Guid.NewGuid().ToString("N");
                doc.Title = project.Title ?? "Uten navn";
                doc.Tags = project.Tags ?? "";
                if (project.Marks != null) doc.Marks = project.Marks.Select(FromData).ToList();
                return doc;
            }
            catch { doc.Dispose(); throw; }
        }

        private static JavaScriptSerializer Serializer()
        {
            // A new serializer is made for each call. MaxJsonLength counts characters and must
            // exceed the Base64 image text, which is about 4/3 of the PNG size.
            return new JavaScriptSerializer { MaxJsonLength = 384 * 1024 * 1024, RecursionLimit = 100 };
        }

        /// <summary>
        /// PNG is lossless, so the pixels survive a save and load round trip unchanged.
        /// </summary>
        public static byte[] BitmapBytes(Bitmap image)
        {
            using (var ms = new MemoryStream())
            {
                image.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The pixels are copied into a new 32bppArgb bitmap because a GDI+ image read from a
        /// stream needs that stream to stay open. Here the stream is disposed when the using block
        /// ends. Dimensions are validated before the copy is allocated.
        /// </summary>
        public static Bitmap BitmapFromBytes(byte[] bytes)
        {
            using (var ms = new MemoryStream(bytes, false))
            using (var src = Image.FromStream(ms, true, true))
            {
                SnipDocument.ValidateDimensions(src.Width, src.Height);
                var copy = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
                // The destination rectangle copies pixel for pixel, whatever resolution the PNG stores.
                using (var g = Graphics.FromImage(copy)) g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height));
                return copy;
            }
        }

        public static void AtomicWrite(string path, byte[] bytes)
        {
            string full = Path.GetFullPath(path);
            string dir = Path.GetDirectoryName(full);
            Directory.CreateDirectory(dir);
            // The temporary name is hidden, made unique with a Guid, and placed in the target's
            // folder so Replace or Move stays on the same volume. For example, "a.json" becomes
            // ".a.json.<guid>.tmp".
            string temp = Path.Combine(dir, "." + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllBytes(temp, bytes);
                if (File.Exists(full)) File.Replace(temp, full, null);
                else File.Move(temp, full);
            }
            finally
            {
                // The cleanup runs only if the write, Replace or Move failed and left the
                // temporary file behind.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        public static void ExportPdf(Bitmap image, string path)
        {
            if (image == null) throw new ArgumentNullException("image");
            byte[] jpeg;
            // JPEG has no alpha channel, so the image is drawn onto a white 24-bit bitmap and
            // transparent areas come out white.
            using (var rgb = new Bitmap(image.Width, image.Height, PixelFormat.Format24bppRgb))
            {
                using (var g = Graphics.FromImage(rgb))
                {
                    g.Clear(Color.White);
                    g.DrawImageUnscaled(image, 0, 0);
                }
                using (var ms = new MemoryStream()) { rgb.Save(ms, ImageFormat.Jpeg); jpeg = ms.ToArray(); }
            }
            // 0,75 punkt per piksel, men siden holdes innenfor 14400 punkter.
            double scale = Math.Min(0.75, 14400.0 / Math.Max(image.Width, image.Height));
            string width = (image.Width * scale).ToString("0.###", CultureInfo.InvariantCulture);
            string height = (image.Height * scale).ToString("0.###", CultureInfo.InvariantCulture);
            // The cm operator stretches the image's unit square to the full page size. The q and Q
            // operators save and restore the graphics state around that change.
            string content = "q\n" + width + " 0 0 " + height + " 0 0 cm\n/Im0 Do\nQ\n";
            byte[] contentBytes = Encoding.ASCII.GetBytes(content);
            using (var ms = new MemoryStream())
            {
                // The byte positions of objects 1 to 5 are recorded in order, because the xref
                // table must list each object's exact offset.
                var offsets = new List<long>();
                WriteAscii(ms, "%PDF-1.4\n%RenvoRio Snipping tool\n");
                offsets.Add(ms.Position); WriteAscii(ms, "1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
                offsets.Add(ms.Position); WriteAscii(ms, "2 0 obj\n<< /Type /Pages /Count 1 /Kids [3 0 R] >>\nendobj\n");
                offsets.Add(ms.Position); WriteAscii(ms, "3 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + width + " " + height + "] /Resources << /XObject << /Im0 4 0 R >> >> /Contents 5 0 R >>\nendobj\n");
                offsets.Add(ms.Position);
                // /Width and /Height are in pixels, not page points. DCTDecode lets the JPEG bytes
                // be embedded as they are, so /Length must equal jpeg.Length exactly.
                WriteAscii(ms, "4 0 obj\n<< /Type /XObject /Subtype /Image /Width " + image.Width + " /Height " + image.Height + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + jpeg.Length + " >>\nstream\n");
                ms.Write(jpeg, 0, jpeg.Length); WriteAscii(ms, "\nendstream\nendobj\n");
                offsets.Add(ms.Position);
                WriteAscii(ms, "5 0 obj\n<< /Length " + contentBytes.Length + " >>\nstream\n");
                ms.Write(contentBytes, 0, contentBytes.Length); WriteAscii(ms, "endstream\nendobj\n");
                long xref = ms.Position;
                // Each xref entry is exactly 20 bytes: a 10-digit offset, a space, a 5-digit
                // generation, a space, a flag, a space and a newline. Entry 0 is the free-list
                // head, and "0 6" covers objects 0 to 5.
                WriteAscii(ms, "xref\n0 6\n0000000000 65535 f \n");
                foreach (long off in offsets) WriteAscii(ms, off.ToString("0000000000", CultureInfo.InvariantCulture) + " 00000 n \n");
                // startxref holds the byte offset of the "xref" keyword so a reader can find the
                // table from the end of the file.
                WriteAscii(ms, "trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n" + xref.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n");
                AtomicWrite(path, ms.ToArray());
            }
        }

        private static void WriteAscii(Stream stream, string value)
        {
            // Every string passed here is built from ASCII text and invariant-culture numbers, so
            // ASCII encoding loses nothing.
            byte[] bytes = Encoding.ASCII.GetBytes(value);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// A null Points list is saved as an empty list. Review is cloned so the saved data does
        /// not share an object with the live mark.
        /// </summary>
        private static MarkData ToData(Mark mark)
        {
            if (mark.Kind == "Review") ValidateReview(mark.Review, mark.Points == null ? 0 : mark.Points.Count);
            return new MarkData
            {
                Kind = mark.Kind, X = mark.X, Y = mark.Y, W = mark.W, H = mark.H, Text = mark.Text,
                ColorArgb = mark.ColorArgb, Stroke = mark.Stroke, FontSize = mark.FontSize, Filled = mark.Filled,
                Points = mark.Points == null ? new List<PointData>() : mark.Points.Select(p => new PointData { X = p.X, Y = p.Y }).ToList(),
                Review = mark.Review == null ? null : mark.Review.Clone()
            };
        }

        private static Mark FromData(MarkData data)
        {
            // Every coordinate and size must pass Finite before anything else is checked.
            // ColorArgb is not checked.
            if (data == null || !Finite(data.X) || !Finite(data.Y) || !Finite(data.W) || !Finite(data.H) || !Finite(data.Stroke) || !Finite(data.FontSize))
                throw new InvalidDataException("Prosjektet inneholder ugyldige markeringer.");
            string[] kinds = { "Rectangle", "Ellipse", "Arrow", "Line", "Text", "Callout", "Step", "Highlight", "Pen", "Blur", "Redact", "Magnify", "Stamp", "Review" };
            // Kind must match one of the listed tool names exactly, including case.
            if (!kinds.Contains(data.Kind)) throw new InvalidDataException("Prosjektet inneholder et ukjent merkeverktøy.");
            if (data.Points != null && (data.Points.Count > 200000 || data.Points.Any(p => p == null || !Finite(p.X) || !Finite(p.Y))))
                throw new InvalidDataException("Prosjektet inneholder ugyldige tegnepunkter.");
            if (data.Kind == "Review") ValidateReview(data.Review, data.Points == null ? 0 : data.Points.Count);
            return new Mark
            {
                Kind = data.Kind, X = data.X, Y = data.Y, W = data.W, H = data.H, Text = data.Text ?? "",
                ColorArgb = data.ColorArgb, Stroke = Math.Max(1, Math.Min(60, data.Stroke)), FontSize = Math.Max(6, Math.Min(160, data.FontSize)), Filled = data.Filled,
                Points = data.Points == null ? new List<PointF>() : data.Points.Select(p => new PointF(p.X, p.Y)).ToList(),
                Review = data.Review == null ? null : data.Review.Clone()
            };
        }

        /// <summary>
        /// A review needs finite geometry, a box and badge of at least 1, between 2 and 2048
        /// connecting points, and a non-blank number of up to 64 characters. The title may be up to
        /// 1024 characters and the body up to 20000. Null title and body are replaced with "" in
        /// place, which also changes the live mark's review during Save.
        /// </summary>
        private static void ValidateReview(ReviewPointData review, int pointCount)
        {
            if (review == null || !Finite(review.BoxX) || !Finite(review.BoxY) || !Finite(review.BoxW) || !Finite(review.BoxH)
                || !Finite(review.TargetBadgeX) || !Finite(review.TargetBadgeY) || !Finite(review.CommentBadgeX) || !Finite(review.CommentBadgeY)
                || !Finite(review.BadgeSize) || review.BoxW < 1 || review.BoxH < 1 || review.BadgeSize < 1 || pointCount < 2 || pointCount > 2048)
                throw new InvalidDataException("Prosjektet inneholder et ugyldig kommentarområde eller forbindelseslinje.");
            if (string.IsNullOrWhiteSpace(review.Number) || review.Number.Length > 64
                || (review.Title != null && review.Title.Length > 1024) || (review.Body != null && review.Body.Length > 20000))
                throw new InvalidDataException("Et datapunkt har ugyldig nummer eller for lang kommentar.");
            review.Title = review.Title ?? "";
            review.Body = review.Body ?? "";
        }

        /// <summary>
        /// Values must be finite with a magnitude below 1,000,000, so a coordinate of exactly
        /// 1000000 fails.
        /// </summary>
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) < 1000000f; }
        /// <summary>
        /// JavaScriptSerializer matches these public properties to JSON keys by name. Keys that are
        /// missing keep their default values.
        /// </summary>
        public sealed class ProjectData { public string Format { get; set; } public int Version { get; set; } public string Id { get; set; } public string Title { get; set; } public string Tags { get; set; } public string Created { get; set; } public string ImagePng { get; set; } public List<MarkData> Marks { get; set; } }
        public sealed class MarkData { public string Kind { get; set; } public float X { get; set; } public float Y { get; set; } public float W { get; set; } public float H { get; set; } public string Text { get; set; } public int ColorArgb { get; set; } public float Stroke { get; set; } public float FontSize { get; set; } public bool Filled { get; set; } public List<PointData> Points { get; set; } public ReviewPointData Review { get; set; } }
        public sealed class PointData { public float X { get; set; } public float Y { get; set; } }
    }

    /// <summary>
    /// ToString returns Title, so a list control bound to these objects shows the window title.
    /// </summary>
    public sealed class WindowChoice
    {
        public IntPtr Handle { get; set; }
        public string Title { get; set; }
        public override string ToString() { return Title; }
    }
}
