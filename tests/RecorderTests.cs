/*
 * Tests ScreenRecorder's argument checks and the AVI file it writes. The first test tries each
 * invalid Start before a valid one, then tries a second Start while recording. The second test
 * records at 10 frames per second with a one-second limit and waits for the recorder to stop by
 * itself. It then walks the RIFF file by hand, checking the chunk tags at fixed offsets, the frame
 * counts and sizes, that each 00dc chunk holds a JPEG, and that there is one idx1 entry per frame.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace Renremex.Tests
{
    public class RecorderTests
    {
        static string Fresh(string name) { return Ui.Temp(Guid.NewGuid().ToString("N") + "-" + name); }

        [Fact]
        public void StartRefusesBadRequestsAndASecondStart()
        {
            using (var recorder = new ScreenRecorder())
            {
                string file = Fresh("refused.avi"); var area = new Rectangle(0, 0, 100, 100);
                // A width or height of 1 is too small, and the frame rate must lie between 1 and
                // 30.
                Assert.Equal("Opptaksområdet er for lite.", Assert.Throws<ArgumentException>(() => recorder.Start(file, new Rectangle(0, 0, 1, 100), 10)).Message);
                Assert.Throws<ArgumentException>(() => recorder.Start(file, new Rectangle(0, 0, 100, 1), 10));
                Assert.Throws<ArgumentOutOfRangeException>(() => recorder.Start(file, area, 0));
                Assert.Throws<ArgumentOutOfRangeException>(() => recorder.Start(file, area, 31));
                Assert.Equal("Velg en videofil.", Assert.Throws<ArgumentException>(() => recorder.Start(" ", area, 10)).Message);
                Assert.False(recorder.IsRecording);
                recorder.Start(file, area, 30);
                // The second Start fails while the first recording is running; the first recording
                // keeps going until Stop is called.
                Assert.Equal("Et opptak er allerede i gang.", Assert.Throws<InvalidOperationException>(() => recorder.Start(Fresh("second.avi"), area, 10)).Message);
                recorder.Stop();
                Assert.False(recorder.IsRecording);
                File.Delete(file);
            }
        }

        [Fact]
        public void ShortRecordingStopsOnItsOwnAndWritesAValidMotionJpegAvi()
        {
            string file = Fresh("clip.avi"), next = Fresh("next.avi");
            using (var recorder = new ScreenRecorder { MaxDurationSeconds = 1, FrameOverlay = LicenseManager.DrawDemoWatermark })
            {
                recorder.Start(file, new Rectangle(10, 20, 321, 201), 10);
                var watch = Stopwatch.StartNew();
                while (recorder.IsRecording) { Assert.True(watch.ElapsedMilliseconds < 20000, "did not stop on its own"); Thread.Sleep(20); }
                Assert.Null(recorder.Error);
                int frames = recorder.FrameCount;
                Assert.InRange(frames, 8, 11);                          // one second at 10 frames per second

                byte[] avi = File.ReadAllBytes(file); File.Delete(file);
                Func<int, string> four = at => Encoding.ASCII.GetString(avi, at, 4);
                Func<int, int> number = at => BitConverter.ToInt32(avi, at);
                Assert.Equal(new[] { "RIFF", "AVI ", "LIST", "hdrl", "avih", "LIST", "strl", "strh", "vids", "MJPG", "strf", "MJPG", "LIST", "movi" },
                    new[] { four(0), four(8), four(12), four(20), four(24), four(88), four(96), four(100), four(108), four(112), four(164), four(188), four(212), four(220) });
                // The RIFF size field counts everything after its own first eight bytes.
                Assert.Equal(avi.Length - 8, number(4));
                // Offset 32 holds the microseconds per frame, which is 100000 at 10 fps. The frame
                // count appears in both the main header and the stream header's length field, and
                // a scale of 1 with a rate of 10 gives 10 frames per second.
                Assert.Equal(new[] { 100000, frames, frames, 1, 10 }, new[] { number(32), number(48), number(140), number(128), number(132) });
                // The 321 by 201 area is rounded down to 320 by 200 in both the main header and
                // the stream format.
                Assert.Equal(new[] { 320, 200, 320, 200 }, new[] { number(64), number(68), number(176), number(180) });   // even sides

                // The movi list's size field sits at offset 216, so its data ends at 220 plus that
                // size; the frames start right after the four-byte movi tag.
                int movi = 220, end = movi + number(216), position = movi + 4, count = 0, largest = 0;
                for (; position < end; count++)
                {
                    int size = number(position + 4), index = end + 8 + count * 16;   // its idx1 entry
                    // Each frame chunk is tagged 00dc, and its data begins with the JPEG start
                    // marker FF D8.
                    Assert.Equal(new object[] { "00dc", (byte)0xFF, (byte)0xD8 }, new object[] { four(position), avi[position + 8], avi[position + 9] });
                    // Each idx1 entry gives the keyframe flag 0x10, the chunk's offset measured
                    // from movi's tag, and the chunk's size.
                    Assert.Equal(new[] { 0x10, position - movi, size }, new[] { number(index + 4), number(index + 8), number(index + 12) });
                    largest = Math.Max(largest, size);
                    // Chunks are padded to an even length, so an odd size skips one extra byte;
                    // for example, a size of 4001 advances the position by 8 + 4001 + 1 = 4010.
                    position += 8 + size + (size & 1);
                }
                // The walk must land exactly on idx1, whose size is 16 bytes per frame and which
                // ends the file.
                Assert.Equal(new object[] { end, frames, "idx1", count * 16, avi.Length }, new object[] { position, count, four(end), number(end + 4), end + 8 + count * 16 });
                // The largest frame size is written as the suggested buffer size in both headers.
                Assert.Equal(new[] { largest, largest }, new[] { number(60), number(144) });

                // A recording that ended on its own does not block the next one.
                recorder.MaxDurationSeconds = 0;
                // A fresh Start after the automatic stop must succeed and report that it is
                // recording.
                recorder.Start(next, new Rectangle(0, 0, 64, 64), 5);
                Assert.True(recorder.IsRecording);
                recorder.Stop();
            }
            File.Delete(next);
        }
    }
}
