using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace Renremex
{
    /// <summary>
    /// A picture with its marks, title and tags, and the undo and redo steps of its edits. The
    /// document owns its picture and every picture its steps hold.
    /// </summary>
    public sealed class SnipDocument : IDisposable
    {
        /// <summary>One undo or redo step. Pictures are never changed in place, so a step shares them.</summary>
        sealed class Step { public Bitmap Image; public List<Mark> Marks; public string Title; public string Tags; }
        const int UndoLimit = 50;
        readonly List<Step> undo = new List<Step>(), redo = new List<Step>();

        public string Id { get; set; }
        public string Title { get; set; }
        public string Tags { get; set; }
        public DateTime Created { get; set; }
        public Bitmap Image { get; private set; }
        public int Width { get { return Image == null ? 0 : Image.Width; } }
        public int Height { get { return Image == null ? 0 : Image.Height; } }
        public List<Mark> Marks { get; set; }
        public bool CanUndo { get { return undo.Count > 0; } }
        public bool CanRedo { get { return redo.Count > 0; } }

        public SnipDocument() { Id = Guid.NewGuid().ToString("N"); Title = ""; Tags = ""; Created = DateTime.Now; Marks = new List<Mark>(); }

        public static void ValidateDimensions(int width, int height)
        {
            if (width < 1 || height < 1 || width >= 32768 || height >= 32768 || (long)width * height >= 80000000L)
                throw new ArgumentException("Bildet må være mindre enn 32 768 piksler per side og 80 megapiksler totalt.");
        }

        /// <summary>Replaces the picture; the document takes ownership of the new one.</summary>
        public void SetImage(Bitmap image)
        {
            if (image == null) throw new ArgumentNullException("image");
            ValidateDimensions(image.Width, image.Height);
            Bitmap old = Image; Image = image; Release(old);
        }

        /// <summary>The picture with every mark drawn on it, in list order.</summary>
        public Bitmap Render()
        {
            if (Image == null) throw new InvalidOperationException("Dokumentet har ikke noe bilde.");
            Bitmap result = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
            try
            {
                using (Graphics g = Graphics.FromImage(result))
                {
                    g.DrawImage(Image, new Rectangle(0, 0, Width, Height));
                    foreach (Mark mark in Marks) mark.Draw(g, Image);
                }
                return result;
            }
            catch { result.Dispose(); throw; }
        }

        /// <summary>Records the current state as an undo step; a new step clears the redo steps.</summary>
        public void SaveUndo()
        {
            undo.Add(Snapshot());
            List<Step> dropped = new List<Step>(redo); redo.Clear();
            while (undo.Count > UndoLimit) { dropped.Add(undo[0]); undo.RemoveAt(0); }
            foreach (Step step in dropped) Release(step.Image);
        }

        public bool Undo() { return Move(undo, redo); }
        public bool Redo() { return Move(redo, undo); }

        bool Move(List<Step> from, List<Step> to)
        {
            if (from.Count == 0) return false;
            Step step = from[from.Count - 1]; from.RemoveAt(from.Count - 1); to.Add(Snapshot());
            Bitmap old = Image; Image = step.Image; Marks = step.Marks; Title = step.Title; Tags = step.Tags; Release(old);
            return true;
        }

        Step Snapshot() { return new Step { Image = Image, Marks = Marks.Select(m => m.Clone()).ToList(), Title = Title, Tags = Tags }; }

        /// <summary>Disposes a picture that neither the document nor any step holds any more.</summary>
        void Release(Bitmap image)
        {
            if (image == null || ReferenceEquals(image, Image) || undo.Any(s => ReferenceEquals(s.Image, image)) || redo.Any(s => ReferenceEquals(s.Image, image))) return;
            image.Dispose();
        }

        public void Dispose()
        {
            HashSet<Bitmap> images = new HashSet<Bitmap>(undo.Concat(redo).Select(s => s.Image).Where(i => i != null));
            if (Image != null) images.Add(Image);
            undo.Clear(); redo.Clear(); Image = null;
            foreach (Bitmap image in images) image.Dispose();
        }
    }
}
