/*
 * Drives the editor through its capture paths and checks the resulting pictures. It launches the
 * built executable under mono with a picture argument, then runs full-desktop, window, region and
 * exact-size captures and a ten-second demo recording written to an AVI file. Most steps run on
 * the UI thread through Ui.Run. Dialogs the code under test will open are answered ahead of time
 * with Ui.Answer, so each answer must be queued before the call that shows its dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Renremex.Tests
{
    public class CaptureTests
    {
        /// <summary>
        /// Invokes the form's CaptureScreen with a mode string and an option, then blocks until the
        /// returned Task finishes.
        /// </summary>
        static void Capture(Editor editor, string mode, object option) { Ui.Await((Task)Ui.Call(editor.Form, "CaptureScreen", mode, option)); }

        [Fact]
        public void ProgramStartsFromTheCommandLineWithAPicture()
        {
            string picture = Ui.Picture("argument.png", 320, 200);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RenvoRio Snipping tool.exe");
            // The program runs as a separate process, and the finally block kills it whether or
            // not the expected title appears.
            using (Process program = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + picture + "\"") { UseShellExecute = false }))
                try
                {
                    // The window list comes from the user32 stand-in, as the capture menu's does.
                    Assert.True(Ui.Run(() => Ui.WaitFor(() => NativeCapture.GetWindows(IntPtr.Zero).Any(w => w.Title == "* argument — WELROFEN-Snipp [Demo edition]"), 30000)));
                }
                finally { program.Kill(); }
        }

        [Fact]
        public void CapturesTheDesktopAWindowARegionAndAnExactSize()
        {
            using (var editor = new Editor())
            using (var target = Ui.Run(() => { var f = new Form { Text = "Capture target", StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(200, 150, 320, 240), BackColor = Color.Red }; f.Show(); return f; }))
                Ui.Run(() =>
                {
                    // Sets the form's cursorBox checkbox so the full capture runs with that option
                    // on.
                    Ui.Get<CheckBox>(editor.Form, "cursorBox").Checked = true;
                    Capture(editor, "full", null);
                    // A full capture spans the whole virtual screen, meaning all monitors
                    // together.
                    Assert.Equal(SystemInformation.VirtualScreen.Size, editor.Doc.Image.Size);
                    Assert.StartsWith("Skjermbilde ", editor.Doc.Title);

                    // Each new capture replaces an unsaved one: the demo asks first, and is told not to export.
                    var asked = new List<string>(); System.Action discard = () => Ui.Answer(Ui.Reply(asked, "No"));
                    // discard queues a "No" answer to the unsaved-changes prompt and records the
                    // prompt's text in asked. It is queued after the menu is built and before a
                    // window item is clicked.
                    ContextMenuStrip menu = (ContextMenuStrip)Ui.Call(editor.Form, "CaptureMenu"); discard();
                    Assert.StartsWith("Capture region    Ctrl+Shift+A", menu.Items[0].Text);
                    var windows = (ToolStripMenuItem)menu.Items.Cast<ToolStripItem>().First(i => i.Text == "An application window");
                    // Clicking the window item starts a capture that returns no Task here, so the
                    // next line polls until the picture size matches.
                    windows.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Capture target").PerformClick();
                    // Without a window manager the form's X window is its client area.
                    Assert.True(Ui.WaitFor(() => editor.Doc.Image.Size == target.ClientSize), "window captured");
                    // The centre pixel of the captured red form's client area must be pure red.
                    Assert.Equal(Color.Red.ToArgb(), editor.Doc.Image.GetPixel(target.ClientSize.Width / 2, target.ClientSize.Height / 2).ToArgb());

                    // The queued handler presses on the selection overlay at (300,200), moves to
                    // (400,300) and releases at (500,350).
                    discard(); Ui.Answer(f => { Ui.Mouse(f, "MouseDown", 300, 200); Ui.Mouse(f, "MouseMove", 400, 300); Ui.Mouse(f, "MouseUp", 500, 350); });
                    Capture(editor, "region", null);
                    // The size follows from the press and release points: 500-300 = 200 wide and
                    // 350-200 = 150 high; the move in between does not change it.
                    Assert.Equal(new Size(200, 150), editor.Doc.Image.Size);
                    Assert.Equal(new Rectangle(300, 200, 200, 150), NativeCapture.LastSelectedBounds);
                    // Region pixel (10,10) is screen point (310,210), which lies inside the red
                    // form placed at (200,150) with size 320x240.
                    Assert.Equal(Color.Red.ToArgb(), editor.Doc.Image.GetPixel(10, 10).ToArgb());

                    // Only the size comes from the option; the position asserted below is where
                    // the overlay placed the 300x100 box after the move to (1500,950), and Enter
                    // confirms it.
                    discard(); Ui.Answer(f => { Ui.Mouse(f, "MouseMove", 1500, 950); Ui.Call(f, "OnKeyDown", new KeyEventArgs(Keys.Enter)); });
                    Capture(editor, "exact", new Size(300, 100));
                    Assert.Equal(new Size(300, 100), editor.Doc.Image.Size);
                    Assert.Equal(new Rectangle(1300, 900, 300, 100), NativeCapture.LastSelectedBounds);
                    // The window, region and exact captures each replaced an unsaved picture, so
                    // the prompt was recorded three times.
                    Assert.Equal(3, asked.Count(m => m.StartsWith("Unsaved changes: The demo cannot save editable projects.")));
                });
        }

        [Fact]
        public void DemoRecordingStopsAfterTenSecondsWithTheWatermarkInItsFrames()
        {
            string file = Ui.Temp("recording.avi"); File.Delete(file);
            var messages = new List<string>();
            using (var editor = new Editor())
                Ui.Run(() =>
                {
                    // Answers are queued in the order the recording asks for them: the output
                    // file, "No" to the first prompt, then the completion message, which is
                    // recorded in messages.
                    Ui.Answer(Ui.Files(file)); Ui.Answer(Ui.Reply(messages, "No")); Ui.Answer(Ui.Reply(messages));
                    var watch = Stopwatch.StartNew();
                    using (var recorder = new RecorderForm(editor.Form)) Ui.Await(recorder.Begin());
                    // Begin must return on its own after the ten-second demo limit, with room for
                    // slow runs up to 20 seconds.
                    Assert.InRange(watch.Elapsed.TotalSeconds, 10, 20);
                    Assert.Equal("Recording complete: Video saved:\n" + file, messages.Last());
                });
            byte[] avi = File.ReadAllBytes(file);
            // Reads the little-endian 32-bit integer at byte 48 as the frame count; 90 to 110
            // frames over ten seconds is about 9 to 11 per second.
            int frames = BitConverter.ToInt32(avi, 48);
            Assert.InRange(frames, 90, 110);
            // The first frame's data starts 8 bytes after its "00dc" marker, and the 4 bytes just
            // before that data give its length, which bounds the stream Bitmap reads.
            int first = IndexOf(avi, "00dc", 200) + 8;
            using (var frame = new Bitmap(new MemoryStream(avi, first, BitConverter.ToInt32(avi, first - 4))))
            {
                Assert.Equal(1600, frame.Width);
                // Samples 5 pixels in from the bottom-left corner, where the bar must be bluish:
                // blue above red, and red under 80.
                Color bar = frame.GetPixel(5, frame.Height - 5);
                Assert.True(bar.B > bar.R && bar.R < 80, "the demo note's bar along the bottom");
            }
        }

        /// <summary>
        /// Returns the first index at or after from where every byte of the ASCII text matches, or
        /// -1 if there is none.
        /// </summary>
        static int IndexOf(byte[] data, string text, int from)
        {
            byte[] key = System.Text.Encoding.ASCII.GetBytes(text);
            for (int i = from; i < data.Length - key.Length; i++) if (key.Select((b, j) => data[i + j] == b).All(x => x)) return i;
            return -1;
        }
    }
}
