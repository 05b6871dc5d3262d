using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Renremex.Tests
{
    /// <summary>
    /// Runs test code on one Windows Forms thread with a message loop, and answers the modal
    /// dialogs the program opens as a user would.
    /// </summary>
    internal static class Ui
    {
        static Control host;
        static readonly Queue<Action<Form>> answers = new Queue<Action<Form>>();
        static readonly HashSet<Form> answered = new HashSet<Form>();

        /// <summary>Starts the UI thread on first use (not in a static constructor, which the thread would wait for).</summary>
        static void Start()
        {
            if (host != null) return;
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                var control = new Control(); control.CreateControl(); IntPtr unused = control.Handle;
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) => AnswerDialog(); timer.Start();
                host = control; ready.Set(); Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA); thread.IsBackground = true; thread.Start(); ready.WaitOne();
        }

        /// <summary>Runs the action on the UI thread and rethrows what it throws.</summary>
        public static void Run(Action action)
        {
            Start(); Exception error = null;
            host.Invoke(new Action(() => { try { action(); } catch (Exception e) { error = e; } }));
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static T Run<T>(Func<T> function) { T result = default(T); Run(() => { result = function(); }); return result; }

        /// <summary>The next modal dialog that opens is handed to the answer, in order.</summary>
        public static void Answer(Action<Form> answer) { lock (answers) answers.Enqueue(answer); }
        public static int PendingAnswers { get { lock (answers) return answers.Count; } }

        static void AnswerDialog()
        {
            Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && !answered.Contains(f));
            if (dialog == null) return;
            Action<Form> answer; lock (answers) { if (answers.Count == 0) return; answer = answers.Dequeue(); }
            answered.Add(dialog); answer(dialog);
        }

        /// <summary>Processes messages until the condition holds; false when time runs out.</summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds = 15000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition()) { if (watch.ElapsedMilliseconds > milliseconds) return false; Application.DoEvents(); Thread.Sleep(10); }
            return true;
        }

        /// <summary>Waits, on the UI thread, for a task the program started there.</summary>
        public static void Await(Task task) { Assert.True(WaitFor(() => task.IsCompleted, 60000), "timed out"); task.GetAwaiter().GetResult(); }

        // Answers for the program's own dialogs.
        public static Action<Form> Click(string text) { return f => Buttons(f).First(b => b.Text.Replace("&", "") == text).PerformClick(); }
        public static Action<Form> Numbers(params int[] values) { return f => { var boxes = All<NumericUpDown>(f).ToList(); for (int i = 0; i < values.Length; i++) boxes[i].Value = values[i]; Accept(f); }; }
        public static Action<Form> Text(string value) { return f => { All<TextBox>(f).First().Text = value; Accept(f); }; }
        /// <summary>Types the file names into Mono's file dialog and confirms it.</summary>
        public static Action<Form> Files(params string[] paths)
        {
            return f =>
            {
                ComboBox name = All<ComboBox>(f).First(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                name.Text = paths.Length == 1 ? paths[0] : string.Join(" ", paths.Select(p => "\"" + p + "\""));
                Buttons(f).First(b => b.Text.Replace("&", "") == "Open" || b.Text.Replace("&", "") == "Save").PerformClick();
            };
        }
        /// <summary>Notes a message box's caption and text ("caption: text") and presses one of its buttons.</summary>
        public static Action<Form> Reply(List<string> log, string button = "OK")
        {
            return f => { FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic); log.Add(f.Text + ": " + (text == null ? "" : text.GetValue(f))); Click(button)(f); };
        }
        static void Accept(Form f) { ((Button)f.AcceptButton).PerformClick(); }
        static IEnumerable<Button> Buttons(Control c) { return All<Button>(c); }
        public static IEnumerable<T> All<T>(Control c) where T : Control { foreach (Control child in c.Controls) { if (child is T) yield return (T)child; foreach (T inner in All<T>(child)) yield return inner; } }

        // Reach into the program's private members, as its own event handlers do.
        public static object Call(object target, string name, params object[] arguments)
        {
            MethodInfo method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .First(m => m.Name == name && m.GetParameters().Length == arguments.Length);
            try { return method.Invoke(target, arguments); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }
        public static T Get<T>(object target, string name) { return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target); }

        /// <summary>A mouse gesture on a control, in its client coordinates.</summary>
        public static void Mouse(Control c, string what, float x, float y, MouseButtons button = MouseButtons.Left, int clicks = 1)
        {
            Call(c, "On" + what, new MouseEventArgs(button, clicks, (int)x, (int)y, 0));
        }
        public static void Drag(Control c, float x1, float y1, float x2, float y2)
        {
            Mouse(c, "MouseDown", x1, y1); Mouse(c, "MouseMove", (x1 + x2) / 2, (y1 + y2) / 2, MouseButtons.Left); Mouse(c, "MouseMove", x2, y2, MouseButtons.Left); Mouse(c, "MouseUp", x2, y2);
        }

        public static string Temp(string name) { string dir = Path.Combine(Path.GetTempPath(), "renremex-tests"); Directory.CreateDirectory(dir); return Path.Combine(dir, name); }

        /// <summary>A picture with a few coloured blocks, saved as PNG.</summary>
        public static string Picture(string name, int width, int height)
        {
            string path = Temp(name);
            using (var bitmap = new Bitmap(width, height))
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White); g.FillRectangle(Brushes.DarkGreen, width / 10, height / 10, width / 3, height / 3); g.FillEllipse(Brushes.Orange, width / 2, height / 2, width / 4, height / 4);
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            return path;
        }
    }

    /// <summary>A main window, shown as the program shows it, closed without questions afterwards.</summary>
    internal sealed class Editor : IDisposable
    {
        public readonly MainForm Form;
        public Editor(string path = null)
        {
            Form = Ui.Run(() => { var f = new MainForm(path); f.Show(); return f; });
            Ui.Run(() => Assert.True(Ui.WaitFor(() => Doc != null)));
        }
        public SnipDocument Doc { get { return Ui.Get<SnipDocument>(Form, "doc"); } }
        public EditorCanvas Canvas { get { return Ui.Get<EditorCanvas>(Form, "canvas"); } }
        public object Call(string name, params object[] arguments) { return Ui.Run(() => Ui.Call(Form, name, arguments)); }
        public string Status { get { return Ui.Run(() => Ui.Get<Label>(Form, "status").Text); } }
        public void Dispose() { Ui.Run(() => { typeof(MainForm).GetField("dirty", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Form, false); Form.Close(); Form.Dispose(); }); }
    }
}
