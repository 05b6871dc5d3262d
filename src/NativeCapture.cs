/*
 * Captures screen pixels into bitmaps and records them as Motion JPEG video. NativeCapture copies
 * the virtual desktop, a window's visible frame or a user-chosen region into 32-bit bitmaps,
 * optionally painting the cursor at its hotspot; SelectRegion freezes one desktop shot and lets a
 * full-screen overlay pick a rectangle of it. ScreenRecorder runs a background thread that calls
 * CaptureBounds repeatedly, scales each frame to at most 1600 pixels wide, encodes it as JPEG and
 * appends it through MjpegWriter, repeating the previous frame when capture falls behind the
 * clock. Start, Pause, Resume and Stop share one lock with that thread, and the writer patches
 * header fields on disposal, once frame counts and sizes are known.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Renremex {
  public static class NativeCapture {
    private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);

    /// <summary>
    /// Sequential layout with four ints lets the marshaller pass this straight to GetWindowRect and
    /// DwmGetWindowAttribute as a Win32 RECT in screen coordinates.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect {
      public int Left;
      public int Top;
      public int Right;
      public int Bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr window, StringBuilder title, int maximum);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window, out NativeRect rectangle);
    /// <summary>
    /// Returns an HRESULT, so zero means success; CaptureWindow uses the DWM rectangle only then.
    /// </summary>
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr window, int attribute, out NativeRect rectangle, int size);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint { public int X; public int Y; }

    /// <summary>
    /// Size must be set to the struct's marshalled size before GetCursorInfo, as DrawCursor does.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CursorInfo {
      public int Size;
      public int Flags;
      public IntPtr Cursor;
      public NativePoint Position;
    }

    /// <summary>
    /// GetIconInfo creates the Mask and Color bitmaps for the caller, who must release them with
    /// DeleteObject.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo {
      [MarshalAs(UnmanagedType.Bool)] public bool Icon;
      public int HotspotX;
      public int HotspotY;
      public IntPtr Mask;
      public IntPtr Color;
    }

    [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CursorInfo cursor);
    [DllImport("user32.dll")] private static extern bool DrawIconEx(IntPtr dc, int x, int y, IntPtr icon, int width, int height, int step, IntPtr brush, int flags);
    [DllImport("user32.dll")] private static extern bool GetIconInfo(IntPtr icon, out IconInfo info);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr value);

    /// <summary>
    /// Set only by SelectRegion after an accepted selection, in virtual-screen coordinates; a
    /// cancelled selection leaves the previous value.
    /// </summary>
    public static Rectangle LastSelectedBounds { get; private set; }

    /// <summary>
    /// The virtual screen spans all monitors, and its origin can be negative when a monitor lies
    /// left of or above the primary one.
    /// </summary>
    public static Bitmap CaptureDesktop(bool cursor) {
      return CaptureBounds(SystemInformation.VirtualScreen, cursor);
    }

    /// <summary>
    /// Fails with an exception for a null, minimized or vanished window, or when Windows refuses to
    /// bring it to the front.
    /// </summary>
    public static Bitmap CaptureWindow(IntPtr hwnd, bool cursor) {
      NativeRect rectangle;
      if (hwnd == IntPtr.Zero || IsIconic(hwnd) || !GetWindowRect(hwnd, out rectangle)) {
        throw new InvalidOperationException("Vinduet er ikke tilgjengelig. Åpne vinduet og prøv igjen.");
      }
      if (!SetForegroundWindow(hwnd)) {
        throw new InvalidOperationException("Windows lot ikke programmet hente vinduet til forgrunnen. Klikk på vinduet og prøv igjen.");
      }
      // The pause lets the window repaint in front before pixels are copied; the rectangle is then
      // read again because the window may have moved or closed meanwhile.
      Thread.Sleep(200);
      if (!GetWindowRect(hwnd, out rectangle)) {
        throw new InvalidOperationException("Vinduet ble lukket før skjermbildet kunne tas.");
      }
      NativeRect visible;
      // The DWM extended frame bounds leave out the invisible resize border that GetWindowRect
      // includes; if the call fails or dwmapi is absent, the GetWindowRect result is kept.
      const int extendedFrameBounds = 9;
      try {
        if (DwmGetWindowAttribute(hwnd, extendedFrameBounds, out visible, Marshal.SizeOf(typeof(NativeRect))) == 0) {
          rectangle = visible;
        }
      } catch (DllNotFoundException) {
      }
      // Clipping keeps the copy on real screen area: a window spanning (-50,10)-(300,400) on a
      // virtual screen starting at (0,0) becomes (0,10) sized 300×390.
      Rectangle bounds = Rectangle.Intersect(SystemInformation.VirtualScreen, Rectangle.FromLTRB(rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom));
      if (bounds.Width < 1 || bounds.Height < 1) {
        throw new InvalidOperationException("Vinduet ligger utenfor skjermen.");
      }
      return CaptureBounds(bounds, cursor);
    }

    /// <summary>
    /// Copies the given screen rectangle into a new bitmap the caller must dispose; if copying or
    /// cursor drawing throws, the bitmap is disposed before the exception is rethrown.
    /// </summary>
    internal static Bitmap CaptureBounds(Rectangle bounds, bool cursor) {
      Bitmap bitmap = new Bitmap(bounds.Width, bounds.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
      try {
        using (Graphics graphics = Graphics.FromImage(bitmap)) {
          graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size, CopyPixelOperation.SourceCopy);
          // The cursor is painted onto the copied pixels separately, offset by the capture origin.
          if (cursor) DrawCursor(graphics, bounds.Location);
        }
        return bitmap;
      } catch {
        bitmap.Dispose();
        throw;
      }
    }

    /// <summary>
    /// Maps the cursor's screen position into bitmap coordinates by subtracting the capture origin
    /// and the hotspot: cursor at (500,300), origin (400,200), hotspot (1,1) draws the image at
    /// (99,99).
    /// </summary>
    private static void DrawCursor(Graphics graphics, Point origin) {
      CursorInfo cursor = new CursorInfo();
      cursor.Size = Marshal.SizeOf(typeof(CursorInfo));
      const int visible = 0x00000001;
      const int normal = 0x0003;
      // A hidden cursor or a failed query draws nothing.
      if (!GetCursorInfo(ref cursor) || (cursor.Flags & visible) == 0) return;
      IconInfo info;
      int hotspotX = 0;
      int hotspotY = 0;
      // Only the hotspot is needed, so both bitmaps are deleted at once; if GetIconInfo fails the
      // hotspot stays (0,0).
      if (GetIconInfo(cursor.Cursor, out info)) {
        hotspotX = info.HotspotX;
        hotspotY = info.HotspotY;
        if (info.Mask != IntPtr.Zero) DeleteObject(info.Mask);
        if (info.Color != IntPtr.Zero) DeleteObject(info.Color);
      }
      // GetHdc locks the Graphics, so ReleaseHdc sits in finally to unlock it even when DrawIconEx
      // throws.
      IntPtr device = graphics.GetHdc();
      try {
        DrawIconEx(device, cursor.Position.X - origin.X - hotspotX, cursor.Position.Y - origin.Y - hotspotY, cursor.Cursor, 0, 0, 0, IntPtr.Zero, normal);
      } finally {
        graphics.ReleaseHdc(device);
      }
    }

    /// <summary>
    /// Lists titled, visible, non-minimized top-level windows except the excluded handle, sorted by
    /// title case-insensitively in the current culture; titles are cut at 1023 characters.
    /// </summary>
    public static List<WindowChoice> GetWindows(IntPtr exclude) {
      List<WindowChoice> windows = new List<WindowChoice>();
      // EnumWindows runs the callback synchronously, so the anonymous delegate stays alive for the
      // whole walk; returning true continues it.
      EnumWindows(delegate(IntPtr handle, IntPtr parameter) {
        if (handle == exclude || !IsWindowVisible(handle) || IsIconic(handle)) return true;
        StringBuilder builder = new StringBuilder(1024);
        GetWindowText(handle, builder, builder.Capacity);
        if (builder.Length > 0) windows.Add(new WindowChoice { Handle = handle, Title = builder.ToString() });
        return true;
      }, IntPtr.Zero);
      windows.Sort(delegate(WindowChoice first, WindowChoice second) {
        return StringComparer.CurrentCultureIgnoreCase.Compare(first.Title, second.Title);
      });
      return windows;
    }

    /// <summary>
    /// Borderless topmost form laid over the virtual screen that paints the frozen screenshot, so
    /// client coordinates equal screenshot pixels and Selection can crop it directly;
    /// AutoScaleMode.None keeps that one-to-one. Without exactSize the user drags a rectangle; with
    /// it a fixed-size rectangle follows the mouse.
    /// </summary>
    private sealed class RegionOverlay : Form {
      private readonly Bitmap screenshot;
      private readonly Size? exactSize;
      /// <summary>
      /// Where the left button went down; used only by the free-drag branch of UpdateSelection.
      /// </summary>
      private Point anchor;
      private Point mouse;
      private bool dragging;
      public Rectangle Selection { get; private set; }

      public RegionOverlay(Bitmap screenshot, Rectangle bounds, Size? size) {
        this.screenshot = screenshot;
        exactSize = size;
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = bounds;
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;
        KeyPreview = true;
        Cursor = Cursors.Cross;
        Text = "RenvoRio Snipping tool – velg utsnitt";
        // Reading the pointer now lets the crosshair and a fixed-size rectangle show before the
        // first mouse move.
        mouse = PointToClient(Cursor.Position);
        if (exactSize.HasValue) UpdateSelection(mouse);
        // KeyPreview lets the form see keys first. Enter accepts only a non-empty selection; in
        // fixed-size mode one exists from the start, so Enter accepts at the current position.
        KeyDown += delegate(object sender, KeyEventArgs e) {
          if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
          else if (e.KeyCode == Keys.Enter && Selection.Width > 0 && Selection.Height > 0) Finish();
        };
      }

      /// <summary>
      /// Right click cancels. In fixed-size mode the rectangle ignores the anchor, so pressing and
      /// releasing the left button works as a single click.
      /// </summary>
      protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Right) { DialogResult = DialogResult.Cancel; Close(); return; }
        if (e.Button != MouseButtons.Left) return;
        anchor = e.Location;
        dragging = true;
        UpdateSelection(e.Location);
        Invalidate();
      }
      protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        mouse = e.Location;
        if (dragging || exactSize.HasValue) UpdateSelection(mouse);
        Invalidate();
      }
      /// <summary>
      /// A free-mode click without movement yields an empty selection, which does not finish, so
      /// the overlay stays open.
      /// </summary>
      protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left || !dragging) return;
        UpdateSelection(e.Location);
        dragging = false;
        if (Selection.Width > 0 && Selection.Height > 0) Finish();
      }
      /// <summary>
      /// Fixed mode puts the top-left at the point, clamped to keep the rectangle inside: client
      /// 1920×1080, size 400×300, point (1800,50) gives X 1520, Y 50. Free mode clamps the point to
      /// the client and orders the corners, so anchor (100,100) and point (40,250) give (40,100)
      /// sized 60×150.
      /// </summary>
      private void UpdateSelection(Point point) {
        if (exactSize.HasValue) {
          Size size = exactSize.Value;
          Selection = new Rectangle(Math.Max(0, Math.Min(ClientSize.Width - size.Width, point.X)), Math.Max(0, Math.Min(ClientSize.Height - size.Height, point.Y)), size.Width, size.Height);
          return;
        }
        int currentX = Math.Max(0, Math.Min(ClientSize.Width, point.X));
        int currentY = Math.Max(0, Math.Min(ClientSize.Height, point.Y));
        Selection = Rectangle.FromLTRB(Math.Min(anchor.X, currentX), Math.Min(anchor.Y, currentY), Math.Max(anchor.X, currentX), Math.Max(anchor.Y, currentY));
      }
      private void Finish() { DialogResult = DialogResult.OK; Close(); }
      /// <summary>
      /// Dims everything outside the selection by excluding it from a client-sized region, and
      /// draws the outline one pixel short so the 2-pixel pen stays inside the selected area.
      /// </summary>
      protected override void OnPaint(PaintEventArgs e) {
        Graphics graphics = e.Graphics;
        graphics.DrawImageUnscaled(screenshot, 0, 0);
        using (SolidBrush dim = new SolidBrush(Color.FromArgb(135, 10, 18, 31)))
        using (Region outside = new Region(ClientRectangle)) {
          if (Selection.Width > 0 && Selection.Height > 0) outside.Exclude(Selection);
          graphics.FillRegion(dim, outside);
        }
        if (Selection.Width > 0 && Selection.Height > 0) using (Pen selected = new Pen(Color.FromArgb(58, 222, 190), 2)) graphics.DrawRectangle(selected, Selection.X, Selection.Y, Selection.Width - 1, Selection.Height - 1);
        using (Pen crosshair = new Pen(Color.FromArgb(180, 255, 255, 255))) { graphics.DrawLine(crosshair, mouse.X - 12, mouse.Y, mouse.X + 12, mouse.Y); graphics.DrawLine(crosshair, mouse.X, mouse.Y - 12, mouse.X, mouse.Y + 12); }
        string label = exactSize.HasValue ? "Klikk for å ta utsnitt   ·   Esc avbryter" : "Dra for å velge område   ·   Esc avbryter";
        label = Translate(label);
        // The size prefix appears once a selection has width, including the fixed-size mode from
        // the start.
        if (Selection.Width > 0) label = Selection.Width + " × " + Selection.Height + " px   ·   " + label;
        using (Font font = new Font("Segoe UI", 11)) {
          SizeF size = graphics.MeasureString(label, font);
          // The hint panel sits 20 and 24 pixels right of and below the pointer, clamped to at
          // least 12 pixels from the left and top; the 36 subtracted on the right is the panel's
          // 24 pixels of padding plus 12 of margin.
          Rectangle labelBounds = new Rectangle(Math.Max(12, Math.Min(ClientSize.Width - (int)size.Width - 36, mouse.X + 20)), Math.Max(12, Math.Min(ClientSize.Height - 48, mouse.Y + 24)), (int)size.Width + 24, 38);
          using (SolidBrush panel = new SolidBrush(Color.FromArgb(244, 20, 30, 46))) graphics.FillRectangle(panel, labelBounds);
          using (SolidBrush text = new SolidBrush(Color.White)) graphics.DrawString(label, font, text, labelBounds.X + 12, labelBounds.Y + 9);
        }
      }
    }

    /// <summary>
    /// Replaceable hook applied to the overlay's hint text; by default it returns its input
    /// unchanged.
    /// </summary>
    public static Func<string, string> Translate = delegate(string value) { return value; };

    /// <summary>
    /// Returns the cropped bitmap for the caller to dispose, or null when the overlay is cancelled.
    /// An exact size must fit the virtual screen, which also keeps UpdateSelection's clamping from
    /// going negative.
    /// </summary>
    public static Bitmap SelectRegion(bool cursor, Size? exactSize) {
      Rectangle bounds = SystemInformation.VirtualScreen;
      if (exactSize.HasValue && (exactSize.Value.Width < 1 || exactSize.Value.Height < 1 || exactSize.Value.Width > bounds.Width || exactSize.Value.Height > bounds.Height))
        throw new ArgumentException("Utsnittet må være minst 1 × 1 piksel og passe innenfor skjermen.");
      using (Bitmap screenshot = CaptureDesktop(cursor))
      using (RegionOverlay overlay = new RegionOverlay(screenshot, bounds, exactSize)) {
        if (overlay.ShowDialog() != DialogResult.OK) return null;
        // Converts overlay coordinates to screen ones by adding the virtual-screen origin: origin
        // (-1920,0) and selection at (100,50) give (-1820,50).
        LastSelectedBounds = new Rectangle(bounds.X + overlay.Selection.X, bounds.Y + overlay.Selection.Y, overlay.Selection.Width, overlay.Selection.Height);
        // The crop is cloned before the using block disposes the screenshot.
        return screenshot.Clone(overlay.Selection, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
      }
    }
  }

  /// <summary>
  /// Records one area at a time to an AVI file on a worker thread; volatile flags let properties
  /// read state without the lock, while the stopwatch and error are read under it.
  /// </summary>
  public sealed class ScreenRecorder : IDisposable {
    private readonly object sync = new object();
    private readonly Stopwatch watch = new Stopwatch();
    private Thread worker;
    private volatile bool recording;
    private volatile bool paused;
    private volatile bool stopRequested;
    /// <summary>
    /// Message of the exception that ended the worker; reset to null by Start.
    /// </summary>
    private string error;
    /// <summary>
    /// Frames written, including repeats; updated with Interlocked because properties read it from
    /// other threads.
    /// </summary>
    private int frameCount;
    private Rectangle captureBounds;
    private string outputFile;
    private int rate;

    public bool IsRecording { get { return recording; } }
    public bool IsPaused { get { return paused; } }
    public string Error { get { lock (sync) return error; } }
    /// <summary>
    /// CompareExchange with equal values is an atomic read that never changes the field.
    /// </summary>
    public int FrameCount { get { return Interlocked.CompareExchange(ref frameCount, 0, 0); } }
    /// <summary>
    /// The stopwatch is stopped while paused, so paused time adds neither to frame pacing nor to
    /// MaxDurationSeconds.
    /// </summary>
    public TimeSpan Elapsed { get { lock (sync) return watch.Elapsed; } }
    /// <summary>
    /// Zero or less means no limit; the worker checks it on every loop pass.
    /// </summary>
    public int MaxDurationSeconds { get; set; }
    /// <summary>
    /// Runs on the worker thread with the scaled output frame, after scaling and before JPEG
    /// encoding.
    /// </summary>
    public Action<Graphics, Size> FrameOverlay { get; set; }

    /// <summary>
    /// Validates and resets all state under the lock before the worker starts, so the worker sees a
    /// consistent setup; the area must be at least 2×2 because RecordLoop rounds sizes to even
    /// numbers.
    /// </summary>
    public void Start(string file, Rectangle bounds, int fps) {
      lock (sync) {
        // A worker that ended itself after an error or the duration limit is still referenced
        // until Stop, so it is cleared here to allow a new start.
        if (worker != null && !worker.IsAlive) worker = null;
        if (recording || worker != null) throw new InvalidOperationException("Et opptak er allerede i gang.");
        if (bounds.Width < 2 || bounds.Height < 2) throw new ArgumentException("Opptaksområdet er for lite.");
        if (fps < 1 || fps > 30) throw new ArgumentOutOfRangeException("fps");
        if (string.IsNullOrWhiteSpace(file)) throw new ArgumentException("Velg en videofil.");
        outputFile = Path.GetFullPath(file);
        captureBounds = bounds;
        rate = fps;
        error = null;
        frameCount = 0;
        paused = false;
        stopRequested = false;
        recording = true;
        watch.Restart();
        worker = new Thread(RecordLoop);
        worker.IsBackground = true;
        worker.Name = "RenvoRio Snipping tool skjermopptak";
        worker.Start();
      }
    }

    /// <summary>
    /// Stopping the stopwatch freezes pacing; the worker then polls every 25 ms until resumed.
    /// </summary>
    public void Pause() {
      lock (sync) { if (recording && !paused) { paused = true; watch.Stop(); } }
    }

    public void Resume() {
      lock (sync) { if (recording && paused) { paused = false; watch.Start(); } }
    }

    /// <summary>
    /// Joins outside the lock because the worker takes the same lock in Elapsed and its finally
    /// block; joining inside would deadlock. Calling it with no recording only resets state.
    /// </summary>
    public void Stop() {
      Thread thread;
      lock (sync) {
        stopRequested = true;
        thread = worker;
      }
      if (thread != null && thread != Thread.CurrentThread) {
        thread.Join();
      }
      lock (sync) {
        worker = null;
        recording = false;
        paused = false;
        watch.Stop();
      }
    }

    /// <summary>
    /// Waits for the worker, whose writer disposal completes the AVI file.
    /// </summary>
    public void Dispose() {
      Stop();
    }

    /// <summary>
    /// Output is scaled to at most 1600 pixels wide and rounded down to even sizes of at least 2:
    /// 2560×1440 becomes 1600×900, and 1001×777 becomes 1000×776.
    /// </summary>
    private void RecordLoop() {
      try {
        double scale = Math.Min(1d, 1600d / captureBounds.Width);
        int width = Math.Max(2, (int)(captureBounds.Width * scale)) & ~1;
        int height = Math.Max(2, (int)(captureBounds.Height * scale)) & ~1;
        ImageCodecInfo jpegCodec = null;
        foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageEncoders()) {
          if (codec.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid) { jpegCodec = codec; break; }
        }
        if (jpegCodec == null) throw new InvalidOperationException("Windows mangler JPEG-kodeken.");
        // The using blocks dispose the writer before the catch runs, so the index and headers are
        // written after errors, stops and the duration limit alike.
        using (MjpegWriter writer = new MjpegWriter(outputFile, width, height, rate))
        using (Bitmap output = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
        using (var encoderParameters = new System.Drawing.Imaging.EncoderParameters(1)) {
          encoderParameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 78L);
          // Bytes of the last encoded frame, repeated to fill gaps when capture runs late.
          byte[] lastFrame = null;
          while (!stopRequested) {
            if (MaxDurationSeconds > 0 && Elapsed.TotalSeconds >= MaxDurationSeconds) break;
            if (paused) { Thread.Sleep(25); continue; }
            // Pacing keeps video time equal to wall time: at 10 fps and 2.35 s expected is 23;
            // with 20 written, repeats bring the count to 22 and a fresh capture makes 23.
            long expectedFrames = (long)(Elapsed.TotalSeconds * rate);
            if (FrameCount > expectedFrames) { Thread.Sleep(5); continue; }
            if (lastFrame != null) {
              while (FrameCount + 1 < expectedFrames && !stopRequested && !paused) { writer.AddFrame(lastFrame); Interlocked.Increment(ref frameCount); }
            }
            // Checked again because a stop or pause can arrive while repeats are written.
            if (!stopRequested && !paused) {
              using (Bitmap captured = NativeCapture.CaptureBounds(captureBounds, true))
              using (Graphics graphics = Graphics.FromImage(output)) {
                graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
                graphics.DrawImage(captured, new Rectangle(0, 0, width, height));
                if (FrameOverlay != null) FrameOverlay(graphics, new Size(width, height));
              }
              using (MemoryStream buffer = new MemoryStream()) {
                output.Save(buffer, jpegCodec, encoderParameters);
                lastFrame = buffer.ToArray();
                writer.AddFrame(lastFrame);
                Interlocked.Increment(ref frameCount);
              }
            }
          }
        }
      } catch (Exception exception) {
        // Only the message is kept, for Error; the exception does not leave the thread.
        lock (sync) error = exception.Message;
      } finally {
        // Clears recording even though worker still holds the thread, which Start clears later.
        lock (sync) { watch.Stop(); recording = false; paused = false; }
      }
    }

    // Writes an AVI container using the Motion JPEG codec.
    private sealed class MjpegWriter : IDisposable {
      /// <summary>
      /// Writes RIFF AVI incrementally: headers with placeholders, an open movi list of frames,
      /// then the index and patched values on Dispose.
      /// </summary>
      private readonly FileStream stream;
      private readonly BinaryWriter writer;
      /// <summary>
      /// The position fields hold file offsets of placeholders that Dispose overwrites once counts
      /// and sizes are known.
      /// </summary>
      private long avihFrames;
      private long avihBuffer;
      private long strhFrames;
      private long strhBuffer;
      private long moviSize;
      private long moviType;
      private bool disposed;
      /// <summary>
      /// Per-frame offsets relative to the movi type code, and payload sizes, kept for the idx1
      /// index.
      /// </summary>
      private readonly List<uint> offsets = new List<uint>();
      private readonly List<uint> sizes = new List<uint>();
      private uint largestFrame;

      /// <summary>
      /// If writing the headers fails, the BinaryWriter is disposed, closing the stream, before
      /// rethrowing.
      /// </summary>
      public MjpegWriter(string path, int width, int height, int fps) {
        stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        writer = new BinaryWriter(stream, Encoding.ASCII);
        try { WriteHeaders(width, height, fps); } catch { writer.Dispose(); throw; }
      }

      /// <summary>
      /// Writes the raw ASCII bytes with no length prefix; callers pass four-character codes.
      /// </summary>
      private void FourCC(string text) { writer.Write(Encoding.ASCII.GetBytes(text)); }

      /// <summary>
      /// Writes LIST, a zero size placeholder and the type, and returns the placeholder's position
      /// for EndList.
      /// </summary>
      private long BeginList(string type) {
        FourCC("LIST");
        long sizePosition = stream.Position;
        writer.Write((uint)0);
        FourCC(type);
        return sizePosition;
      }

      /// <summary>
      /// The size counts everything after the size field, including the type code: placeholder at
      /// 12 and end at 200 gives 184.
      /// </summary>
      private void EndList(long sizePosition) {
        long end = stream.Position;
        stream.Position = sizePosition;
        writer.Write((uint)(end - sizePosition - 4));
        stream.Position = end;
      }

      /// <summary>
      /// The RIFF size at offset 4 is patched in Dispose; the avih time per frame is in
      /// microseconds, so 30 fps gives 33333.
      /// </summary>
      private void WriteHeaders(int width, int height, int fps) {
        FourCC("RIFF");
        writer.Write((uint)0);
        FourCC("AVI ");

        long headers = BeginList("hdrl");
        const uint hasIndex = 0x00000010u;
        FourCC("avih");
        writer.Write((uint)56);
        writer.Write((uint)(1000000 / fps));
        writer.Write((uint)0);
        writer.Write((uint)0);
        writer.Write(hasIndex);
        avihFrames = stream.Position;
        writer.Write((uint)0);
        writer.Write((uint)0);
        writer.Write((uint)1);
        avihBuffer = stream.Position;
        writer.Write((uint)0);
        writer.Write((uint)width);
        writer.Write((uint)height);
        for (int index = 0; index < 4; index++) writer.Write((uint)0);

        long streamList = BeginList("strl");
        FourCC("strh");
        writer.Write((uint)56);
        FourCC("vids");
        FourCC("MJPG");
        writer.Write((uint)0);
        writer.Write((ushort)0);
        writer.Write((ushort)0);
        writer.Write((uint)0);
        writer.Write((uint)1);
        writer.Write((uint)fps);
        writer.Write((uint)0);
        strhFrames = this.stream.Position;
        writer.Write((uint)0);
        strhBuffer = this.stream.Position;
        writer.Write((uint)0);
        // The strh length and suggested buffer size are placeholders filled from the frame count
        // and the largest frame.
        writer.Write(uint.MaxValue);
        writer.Write((uint)0);
        writer.Write((short)0);
        writer.Write((short)0);
        writer.Write((short)width);
        writer.Write((short)height);
        // The stream format is a 40-byte bitmap info header: planes 1, 24 bits, MJPG compression
        // and an image size of width × height × 3.
        FourCC("strf");
        writer.Write((uint)40);
        writer.Write((uint)40);
        writer.Write(width);
        writer.Write(height);
        writer.Write((ushort)1);
        writer.Write((ushort)24);
        FourCC("MJPG");
        writer.Write((uint)(width * height * 3));
        writer.Write(0);
        writer.Write(0);
        writer.Write((uint)0);
        writer.Write((uint)0);
        EndList(streamList);
        EndList(headers);

        // The movi list stays open for frames; moviType is the position of its type code, the base
        // for idx1 offsets.
        moviSize = BeginList("movi");
        moviType = moviSize + 4;
      }

      /// <summary>
      /// Checks that the frame plus the index still to be written, 16 bytes per frame, stays under
      /// the limit, keeping all sizes within 32 bits; the exception comes before anything is
      /// written, so disposal still yields a valid file.
      /// </summary>
      public void AddFrame(byte[] jpeg) {
        const long indexLimit = 3900000000L;
        if (this.stream.Position + jpeg.Length + offsets.Count * 16L > indexLimit)
          throw new IOException("Opptaket nådde AVI-grensen på 3,9 GB. Start et nytt opptak for å fortsette.");
        offsets.Add((uint)(this.stream.Position - moviType));
        sizes.Add((uint)jpeg.Length);
        largestFrame = Math.Max(largestFrame, (uint)jpeg.Length);
        FourCC("00dc");
        writer.Write((uint)jpeg.Length);
        writer.Write(jpeg);
        // RIFF chunks are padded to an even length; the stored size stays the unpadded one.
        if ((jpeg.Length & 1) != 0) writer.Write((byte)0);
      }

      /// <summary>
      /// The disposed flag stops a second call from appending again. Closes movi, writes one
      /// 16-byte idx1 entry per frame, then patches the RIFF size as file length minus 8, both
      /// frame counts and both buffer sizes with the largest frame.
      /// </summary>
      public void Dispose() {
        if (disposed) return;
        disposed = true;
        try {
          EndList(moviSize);
          FourCC("idx1");
          writer.Write((uint)(offsets.Count * 16));
          for (int index = 0; index < offsets.Count; index++) {
            FourCC("00dc");
            writer.Write((uint)0x00000010);
            writer.Write(offsets[index]);
            writer.Write(sizes[index]);
          }
          long end = stream.Length;
          stream.Position = 4;
          writer.Write((uint)(end - 8));
          stream.Position = avihFrames;
          writer.Write((uint)offsets.Count);
          stream.Position = strhFrames;
          writer.Write((uint)offsets.Count);
          stream.Position = avihBuffer;
          writer.Write(largestFrame);
          stream.Position = strhBuffer;
          writer.Write(largestFrame);
          writer.Flush();
        } finally {
          writer.Dispose();
        }
      }
    }
  }
}
