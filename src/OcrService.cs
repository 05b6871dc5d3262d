/*
 * Runs Windows text recognition on a bitmap off the calling thread. The image is copied, shrunk so
 * its longer side is at most 2500 pixels, saved as a temporary PNG and passed to a PowerShell
 * script in the tools folder beside the executable. The script's standard output is parsed as JSON
 * with a Text string and a Words list, and word coordinates are divided by the shrink factor so
 * bounds match the input bitmap. Failures surface as InvalidOperationException, and a finally
 * block removes the temporary file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Renremex
{
    public static class OcrService
    {
        public static System.Threading.Tasks.Task<OcrResult> RecognizeAsync(Bitmap image)
        {
            if (image == null) throw new ArgumentNullException("image");
            // The copy belongs to the background task, which disposes it, so the caller may
            // dispose its own bitmap as soon as this returns.
            var owned = new Bitmap(image);
            return System.Threading.Tasks.Task.Run(() => { using (owned) return Recognize(owned); });
        }

        private static OcrResult Recognize(Bitmap image)
        {
            var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "ocr.ps1");
            if (!File.Exists(script)) throw new InvalidOperationException("OCR-verktøyet mangler. Behold tools-mappen ved siden av RenvoRio Snipping tool.exe, eller bygg programmet på nytt.");
            string tempPath = Path.Combine(Path.GetTempPath(), "Renremex-ocr-" + Guid.NewGuid().ToString("N") + ".png");
            // Only shrinks, never enlarges: a 5000x1000 capture gives scale 0.5 and a 2500x500
            // PNG, while an 800x600 capture keeps scale 1.
            float scale = Math.Min(1f, 2500f / Math.Max(image.Width, image.Height));
            try
            {
                // Math.Max keeps each side at least one pixel when truncating a very thin image
                // would give zero.
                using (var scaled = new Bitmap(Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale))))
                {
                    using (var graphics = Graphics.FromImage(scaled))
                    {
                        graphics.Clear(Color.White);
                        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        graphics.DrawImage(image, new Rectangle(0, 0, scaled.Width, scaled.Height));
                    }
                    scaled.Save(tempPath, ImageFormat.Png);
                }

                string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
                var info = new ProcessStartInfo(powershell)
                {
                    Arguments = "-NoLogo -NoProfile -NonInteractive -STA -ExecutionPolicy Bypass -File " + Quote(script) + " -ImagePath " + Quote(tempPath),
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
                };
                using (var process = Process.Start(info))
                {
                    // Both pipes are drained asynchronously before waiting, so a full output
                    // buffer cannot stall the child while it runs.
                    var outputTask = process.StandardOutput.ReadToEndAsync();
                    var errorTask = process.StandardError.ReadToEndAsync();
                    // The kill is best effort: any failure to kill is ignored, and the timeout
                    // error is thrown either way.
                    if (!process.WaitForExit(60000)) { try { process.Kill(); } catch { } throw new InvalidOperationException("Tekstgjenkjenningen brukte for lang tid. Prøv et mindre utsnitt."); }
                    string json = outputTask.GetAwaiter().GetResult();
                    string error = errorTask.GetAwaiter().GetResult();
                    if (process.ExitCode != 0) throw new InvalidOperationException("Windows kunne ikke lese teksten. " + (string.IsNullOrWhiteSpace(error) ? "Kontroller at en språkpakke for tekstgjenkjenning er installert i Windows." : error.Trim()));

                    var serializer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
                    Dictionary<string, object> data;
                    // A leading byte order mark is stripped after trimming so that it does not
                    // break parsing.
                    try { data = serializer.Deserialize<Dictionary<string, object>>(json.Trim().TrimStart('\uFEFF')); }
                    catch (Exception exception) { throw new InvalidOperationException("OCR-resultatet kunne ikke leses.", exception); }
                    var result = new OcrResult();
                    object value;
                    if (data.TryGetValue("Text", out value)) result.Text = Convert.ToString(value, CultureInfo.InvariantCulture);
                    if (data.TryGetValue("Words", out value) && value is System.Collections.IEnumerable)
                        foreach (object item in (System.Collections.IEnumerable)value)
                        {
                            var word = item as Dictionary<string, object>;
                            // Entries that are not JSON objects are skipped. For example, X 400 at
                            // scale 0.5 maps back to 800 in the input bitmap.
                            if (word != null) result.Words.Add(new OcrWord { Text = Convert.ToString(word["Text"], CultureInfo.InvariantCulture), Bounds = new RectangleF(Number(word, "X") / scale, Number(word, "Y") / scale, Number(word, "Width") / scale, Number(word, "Height") / scale) });
                        }
                    return result;
                }
            }
            finally { try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { } }
        }

        private static float Number(Dictionary<string, object> data, string key) { return Convert.ToSingle(data[key], CultureInfo.InvariantCulture); }
        /// <summary>
        /// A path that itself contains a double quote is refused, since it could not be wrapped as
        /// one argument.
        /// </summary>
        private static string Quote(string value) { if (value.IndexOf('"') >= 0) throw new ArgumentException("Ugyldig filsti."); return "\"" + value + "\""; }
    }
}
