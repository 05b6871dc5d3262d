/*
 * Tests the license gate from start to finish. The first test presses the activation button three
 * times: with the key box empty, while a local Python activation script is running, and after that
 * script has been stopped. The second test calls licensed editor features in the demo edition and
 * collects the refusal messages they show. Both tests run their UI work through Ui.Run. The second
 * test queues its dialog replies before making the calls that open the dialogs, so the number of
 * queued replies must match the number of messages the calls raise.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Renremex.Tests
{
    public class LicenseTests
    {
        /// <summary>Starts the activation service's stand-in where the program's settings point.</summary>
        static Process StartService()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            // The port is passed to the script as its only argument, so it listens on the same
            // port that LicenseManager.ServiceUrl names.
            int port = new Uri(LicenseManager.ServiceUrl).Port;
            Process service = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs", "activation-service.py") + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
            // Waits for the script's first line of output before returning, so the press that
            // follows does not race the script's start-up.
            service.StandardOutput.ReadLine();
            return service;
        }

        [Fact]
        public void ActivationIsRefusedByTheServiceAndCannotReachItWhenStopped()
        {
            Ui.Run(() =>
            {
                using (var form = new ActivationForm())
                {
                    form.Show();
                    TextBox key = Ui.Get<TextBox>(form, "keyBox"); Button activate = Ui.Get<Button>(form, "activate"); Label status = Ui.Get<Label>(form, "status");
                    // Each press waits until the button is enabled again, which marks the end of
                    // the attempt, and then returns the status text the attempt left behind.
                    Func<string> press = () => { activate.PerformClick(); Assert.True(Ui.WaitFor(() => activate.Enabled)); return status.Text; };
                    // With the key box still empty, the form refuses before sending any request.
                    Assert.Equal("Enter a valid license key.", press());
                    key.Text = "abcd-1234-efgh-5678";
                    // The service is killed and waited for even if the assertion fails, so the
                    // next press finds nothing listening on that port.
                    using (Process service = StartService())
                        try { Assert.Equal("The license key was not accepted. Check the key and try again.", press()); }
                        finally { service.Kill(); service.WaitForExit(); }
                    Assert.Equal("The activation service could not be reached. Check your connection and try again.", press());
                    Assert.False(LicenseManager.IsLicensed);
                    Assert.Equal("Demo edition", Ui.Get<Label>(form, "edition").Text);
                }
            });
        }

        [Fact]
        public void DemoRefusesLicensedFeaturesAndAFourthReviewPoint()
        {
            var messages = new List<string>();
            using (var editor = new Editor())
                Ui.Run(() =>
                {
                    // Queues six replies, one for each message box the calls below raise; Ui.Reply
                    // records the text of each box into messages, in order.
                    for (int i = 0; i < 6; i++) Ui.Answer(Ui.Reply(messages));
                    Assert.False((bool)editor.Call("SaveProject", false));
                    editor.Call("ShowLibrary");
                    // Recognition is refused both when called with false and when called with
                    // true, which gives two identical messages.
                    Ui.Await((Task)editor.Call("Recognize", false)); Ui.Await((Task)editor.Call("Recognize", true));
                    editor.Call("StartInterval");
                    // After NewDemo, the added review is refused by the demo limit, so the
                    // document still holds three review points.
                    editor.Call("NewDemo"); editor.Call("AddReview", new RectangleF(40, 800, 200, 40));
                    Assert.Equal(3, editor.Doc.Marks.Count(m => m.Kind == "Review"));
                });
            Assert.Equal(new[] {
                "Demo edition: Editable project saving is available in the licensed edition. Demo exports contain permanent demo watermarks.",
                "Demo edition: The saved capture library is available in the licensed edition.",
                "Demo edition: Text recognition and automatic redaction are available in the licensed edition.",
                "Demo edition: Text recognition and automatic redaction are available in the licensed edition.",
                "Demo edition: Interval capture and batch workflows are available in the licensed edition.",
                "Demo limit: The demo allows up to 3 review points per image. Activate a license for unlimited review points." }, messages);
        }
    }
}
