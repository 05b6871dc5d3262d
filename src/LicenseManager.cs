/*
 * Holds this PC's licence state and gates features on it. The static constructor computes the
 * machine ID and loads the stored activation once. ActivateAsync and RenewAsync reach the service
 * through Send, then replace, update or remove that activation and persist the change with Write.
 * IsLicensed is worked out on every read from the service address, the activation's machine ID and
 * its lease end, so an expired lease ends the licence without any call. CanFeature and the
 * watermark methods read IsLicensed to choose between full and demo behaviour.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Renremex
{
    /// <summary>
    /// Machine-bound licence. The program is a demo until this PC is activated through the
    /// activation service named by ActivationServiceUrl in the program's config file; without that
    /// address the build is demo-only. An activation is bound to this PC's machine ID, stored
    /// protected for this user, checked with the service at most once every seven days and usable
    /// offline until its lease ends.
    /// </summary>
    public static class LicenseManager
    {
        const string Product = "RenvoRio Snipping tool";
        const string Expired = "Denne aktiveringen har utløpt. Koble til aktiveringstjenesten og aktiver igjen.";
        const string Unreachable = "Aktiveringstjenesten kunne ikke nås. Kontroller tilkoblingen og prøv igjen.";
        /// <summary>
        /// Renewal is due once this much time has passed since the last successful check.
        /// </summary>
        static readonly TimeSpan CheckInterval = TimeSpan.FromDays(7);
        /// <summary>
        /// Each group is four to eight uppercase letters or digits, and there are three to eight
        /// groups joined by hyphens.
        /// </summary>
        static readonly Regex KeyPattern = new Regex("^[A-Z0-9]{4,8}(-[A-Z0-9]{4,8}){2,7}$");
        /// <summary>
        /// One client is shared by all requests. A timeout surfaces as an exception, which the
        /// callers catch.
        /// </summary>
        static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// null when there is no usable activation. Readers copy it to a local first so that one
        /// reference is used throughout a check.
        /// </summary>
        static Activation activation;
        /// <summary>
        /// Set while an activation request runs, so a second ActivateAsync is refused and
        /// RenewAsync does nothing.
        /// </summary>
        static bool activating;

        /// <summary>The stored activation; public fields so that JavaScriptSerializer reads them back.</summary>
        sealed class Activation { public string LicenseKey; public string LicenseId; public string MachineId; public DateTime LeaseUntil; public DateTime LastCheck; }

        /// <summary>
        /// MachineId must be set before Read, which compares against it and uses it in the entropy.
        /// </summary>
        static LicenseManager() { MachineId = ReadMachineId(); activation = Read(); }

        public static string MachineId { get; private set; }
        public static string ServiceUrl { get { return ConfigurationManager.AppSettings["ActivationServiceUrl"]; } }
        public static bool IsDemoOnly { get { return string.IsNullOrWhiteSpace(ServiceUrl); } }
        /// <summary>
        /// Licensed requires a service address, an activation for this machine ID and a lease still
        /// running, compared in UTC.
        /// </summary>
        public static bool IsLicensed { get { Activation a = activation; return !IsDemoOnly && a != null && a.MachineId == MachineId && DateTime.UtcNow < a.LeaseUntil; } }
        public static string ModeLabel { get { return IsLicensed ? "Lisensiert utgave" : "Demoutgave"; } }
        public static string LicenseId { get { Activation a = activation; return a == null ? null : a.LicenseId; } }
        /// <summary>
        /// The lease is stored in UTC and given here in local time.
        /// </summary>
        public static DateTime? LeaseUntil { get { Activation a = activation; return a == null ? (DateTime?)null : a.LeaseUntil.ToLocalTime(); } }
        public static string LastError { get; private set; }
        static string FilePath { get { return Path.Combine(Path.GetDirectoryName(ProjectStore.LibraryDirectory), "license.dat"); } }

        /// <summary>
        /// Every name is allowed when licensed. Otherwise the method returns false with that
        /// feature's message, or with the install note for a name it does not list.
        /// </summary>
        public static bool CanFeature(string name, out string message)
        {
            message = null;
            if (IsLicensed) return true;
            switch (name)
            {
                case "project-save": case "project-export": message = "Lagring av redigerbare prosjekter krever lisens. Demoeksporter har permanente demovannmerker."; break;
                case "library": message = "Biblioteket med lagrede skjermbilder krever lisens."; break;
                case "ocr": case "redaction": message = "Tekstgjenkjenning og automatisk skjuling krever lisens."; break;
                case "interval": message = "Intervallfangst og satsvis behandling krever lisens."; break;
                default: message = "Installer lisensutgaven for å aktivere denne PC-en."; break;
            }
            return false;
        }

        /// <summary>A new picture: a copy when licensed; in demo at most 1200 px on its longer side, watermarked.</summary>
        public static Bitmap AddDemoWatermark(Bitmap image)
        {
            // Both branches return a new bitmap. A licensed copy is a full-size 32-bit ARGB clone.
            if (IsLicensed) return image.Clone(new Rectangle(0, 0, image.Width, image.Height), PixelFormat.Format32bppArgb);
            // The scale factor is never above 1. A 2400×1500 picture gets k = 0.5 and becomes
            // 1200×750, while an 800×600 one keeps its size.
            float k = Math.Min(1f, 1200f / Math.Max(image.Width, image.Height));
            Bitmap result = new Bitmap(Math.Max(1, (int)Math.Round(image.Width * k)), Math.Max(1, (int)Math.Round(image.Height * k)), PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(image, new Rectangle(0, 0, result.Width, result.Height));
                DrawDemoWatermark(g, result.Size);
            }
            return result;
        }

        /// <summary>Draws "DEMOVERSJON" across the picture and the activation note along its bottom.</summary>
        public static void DrawDemoWatermark(Graphics g, Size size)
        {
            // The caller's state is restored in finally, so its transform and rendering settings
            // survive even when drawing throws.
            GraphicsState state = g.Save();
            try
            {
                g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                string mark = L.T("DEMOVERSJON"), note = L.T("Aktiver for å fjerne vannmerker og begrensninger.");
                // The note's font is a 24th of the picture height, kept between 9 and 22 pixels; a
                // 480-pixel-high picture gets 20. The bar under it is twice that height.
                float small = Math.Max(9, Math.Min(22, size.Height / 24f));
                using (Font noteFont = new Font("Segoe UI", small, FontStyle.Bold, GraphicsUnit.Pixel))
                using (SolidBrush bar = new SolidBrush(Color.FromArgb(190, 16, 37, 58)))
                using (SolidBrush white = new SolidBrush(Color.White))
                {
                    // Own brushes: the screen recorder draws this on its worker thread.
                    float height = small * 2;
                    g.FillRectangle(bar, 0, size.Height - height, size.Width, height);
                    g.DrawString(note, noteFont, white, small * .6f, size.Height - height + small / 2);
                }
                // The rows span the whole diagonal so that the rotated pattern still reaches the
                // corners.
                float diagonal = (float)Math.Sqrt((double)size.Width * size.Width + (double)size.Height * size.Height);
                using (Font font = new Font("Segoe UI", Math.Max(12, Math.Min(size.Width, size.Height) / 7f), FontStyle.Bold, GraphicsUnit.Pixel))
                using (SolidBrush light = new SolidBrush(Color.FromArgb(72, 255, 255, 255)))
                using (SolidBrush dark = new SolidBrush(Color.FromArgb(72, 200, 30, 40)))
                {
                    SizeF text = g.MeasureString(mark, font);
                    // The origin moves to the centre and the axes turn 30° counter-clockwise, so
                    // the loop's coordinates run around the middle.
                    g.TranslateTransform(size.Width / 2f, size.Height / 2f); g.RotateTransform(-30);
                    int row = 0;
                    // Rows are 2.2 text heights apart, and every other row shifts left by 0.8 text
                    // widths to stagger the copies. Each copy is drawn light, offset by 2 px, and
                    // then dark on top of it.
                    for (float y = -diagonal / 2; y < diagonal / 2; y += text.Height * 2.2f, row++)
                        for (float x = -diagonal / 2 - (row % 2) * text.Width * .8f; x < diagonal / 2; x += text.Width * 1.6f)
                        { g.DrawString(mark, font, light, x + 2, y + 2); g.DrawString(mark, font, dark, x, y); }
                }
            }
            finally { g.Restore(state); }
        }

        /// <summary>
        /// Activates this PC with the key. A malformed key, a demo-only build or an activation
        /// already under way gives its message without a request.
        /// </summary>
        public static async Task<ActivationResult> ActivateAsync(string licenseKey)
        {
            // Null becomes empty. Trimming and upper-casing let a key typed in lower case or with
            // surrounding spaces still match.
            string key = (licenseKey ?? "").Trim().ToUpperInvariant();
            if (!KeyPattern.IsMatch(key)) return Failure("Angi en gyldig lisensnøkkel.");
            if (IsDemoOnly) return Failure("Nettaktivering er ikke tilgjengelig i denne utgaven. Kontakt RenvoRio AS.");
            if (activating) return Failure("En aktivering pågår allerede.");
            // The flag is set only after every check passes, and finally clears it whatever the
            // outcome.
            activating = true;
            // Errors from the request, from parsing the reply or from writing the file all end in
            // the unreachable message. The stored activation is replaced only after a 200 answer.
            try
            {
                Reply reply = await Send("activate", new Dictionary<string, object> { { "licenseKey", key }, { "machineId", MachineId }, { "product", Product } });
                if (reply.Status != 200) return Failure(Refusal(reply.Status));
                // A missing licence ID falls back to the key. The lease comes from Send, which
                // defaults it to 30 days.
                activation = new Activation { LicenseKey = key, LicenseId = reply.LicenseId ?? key, MachineId = MachineId, LeaseUntil = reply.LeaseUntil, LastCheck = DateTime.UtcNow };
                Write(activation); LastError = null;
                return new ActivationResult { Success = true, Message = "Aktiveringen er fullført. Lisensen er nå knyttet til denne maskinen." };
            }
            catch (Exception) { return Failure(Unreachable); }
            finally { activating = false; }
        }

        /// <summary>
        /// Renews the stored activation when its last check is seven days old. A refusal ends it;
        /// without an answer it stays usable until its lease ends.
        /// </summary>
        public static async Task RenewAsync()
        {
            Activation a = activation;
            if (IsDemoOnly || a == null || activating) return;
            // Not yet due: no request is made, and only the lease end is checked so that the
            // expiry message can be set.
            if (DateTime.UtcNow - a.LastCheck < CheckInterval) { ExpireIfDue(a); return; }
            try
            {
                Reply reply = await Send("renew", new Dictionary<string, object> { { "licenseId", a.LicenseId }, { "licenseKey", a.LicenseKey }, { "machineId", MachineId }, { "product", Product } });
                // On success the activation is updated in place, which extends the lease and
                // restarts the seven-day clock. A 4xx answer other than 429 removes the activation
                // and its file. A 429, any other code, or an exception keeps the activation usable
                // until its lease ends.
                if (reply.Status == 200) { a.LeaseUntil = reply.LeaseUntil; a.LastCheck = DateTime.UtcNow; Write(a); LastError = null; }
                else if (reply.Status >= 400 && reply.Status < 500 && reply.Status != 429) { activation = null; Write(null); LastError = Refusal(reply.Status); }
                else ExpireIfDue(a);
            }
            catch (Exception) { ExpireIfDue(a); }
        }

        /// <summary>
        /// This only sets a message; IsLicensed already turns false at the lease end.
        /// </summary>
        static void ExpireIfDue(Activation a) { if (DateTime.UtcNow >= a.LeaseUntil) LastError = Expired; }
        static ActivationResult Failure(string message) { return new ActivationResult { Success = false, Message = message }; }

        /// <summary>
        /// 409, 429 and 410 have their own messages, and any other 4xx means the key was not
        /// accepted. For example, 404 gives the key message and 500 gives the unreachable one.
        /// </summary>
        static string Refusal(int status)
        {
            if (status == 409) return "Denne lisensnøkkelen er allerede aktivert på en annen maskin og kan ikke brukes på nytt.";
            if (status == 429) return "For mange aktiveringsforsøk. Vent litt og prøv igjen.";
            if (status == 410) return "Denne lisensen er deaktivert eller gjelder ikke for dette produktet. Kontakt RenvoRio AS.";
            if (status >= 400 && status < 500) return "Lisensnøkkelen ble ikke godtatt. Kontroller nøkkelen og prøv igjen.";
            return Unreachable;
        }

        sealed class Reply { public int Status; public string LicenseId; public DateTime LeaseUntil; }

        /// <summary>
        /// Posts JSON to the service. A 200 answer carries licenseId and leaseUntil (ISO 8601);
        /// a lease missing from it lasts 30 days.
        /// </summary>
        static async Task<Reply> Send(string action, Dictionary<string, object> body)
        {
            JavaScriptSerializer json = new JavaScriptSerializer();
            using (StringContent content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await Client.PostAsync(ServiceUrl.TrimEnd('/') + "/" + action, content))
            {
                // The lease defaults to 30 days from now and is replaced only by a leaseUntil that
                // can be parsed. A non-200 answer returns before the body is read.
                Reply reply = new Reply { Status = (int)response.StatusCode, LeaseUntil = DateTime.UtcNow.AddDays(30) };
                if (reply.Status != 200) return reply;
                Dictionary<string, object> data = json.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
                object value; DateTime lease;
                if (data.TryGetValue("licenseId", out value) && value != null) reply.LicenseId = value.ToString();
                // The date is parsed with the invariant culture, taken as UTC when it has no
                // offset and converted to UTC otherwise, to match the UTC comparisons elsewhere.
                if (data.TryGetValue("leaseUntil", out value) && DateTime.TryParse(Convert.ToString(value), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out lease)) reply.LeaseUntil = lease;
                return reply;
            }
        }

        /// <summary>A hash of Windows' machine GUID (the machine name where it cannot be read), in five groups.</summary>
        static string ReadMachineId()
        {
            string source = null;
            // The 64-bit registry view is opened explicitly so that a 32-bit process reads the
            // same value. Any failure falls through to the machine name.
            try { using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) if (key != null) source = key.GetValue("MachineGuid") as string; }
            catch (Exception) { }
            if (string.IsNullOrEmpty(source)) source = Environment.MachineName;
            using (SHA256 sha = SHA256.Create())
            {
                // The product name and the source are hashed together, and the first 20 hex digits
                // are split into five hyphen-joined groups of four.
                string hex = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Product + "|" + source))).Replace("-", "");
                return string.Join("-", new[] { hex.Substring(0, 4), hex.Substring(4, 4), hex.Substring(8, 4), hex.Substring(12, 4), hex.Substring(16, 4) });
            }
        }

        /// <summary>
        /// This entropy ties the protected file to this product and machine ID, so the file does
        /// not unprotect with a different ID.
        /// </summary>
        static byte[] Entropy() { return Encoding.UTF8.GetBytes(Product + "|" + MachineId); }

        /// <summary>The stored activation, or null when there is none, it cannot be unprotected or it belongs to another PC.</summary>
        static Activation Read()
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                // Unprotect throws for another user or for different entropy. That case, a missing
                // file or unreadable JSON all give null.
                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy(), DataProtectionScope.CurrentUser);
                Activation a = new JavaScriptSerializer().Deserialize<Activation>(Encoding.UTF8.GetString(plain));
                return a != null && a.MachineId == MachineId ? a : null;
            }
            catch (Exception) { return null; }
        }

        static void Write(Activation a)
        {
            // null deletes the file, which is how a refused renewal removes the activation from
            // disk.
            if (a == null) { if (File.Exists(FilePath)) File.Delete(FilePath); return; }
            ProjectStore.AtomicWrite(FilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(a)), Entropy(), DataProtectionScope.CurrentUser));
        }
    }
}
