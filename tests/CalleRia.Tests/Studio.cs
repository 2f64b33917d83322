using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// Forms share one X display and the program's DataDir, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalleRia.Tests {
    // Shows a StudioForm as Program.Run does, on a UI thread of its own, over the stand-in site,
    // and answers the modal dialogs it opens from a timer that runs inside their message loops.
    sealed class Studio {
        public static readonly string Site = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/site"));

        public StudioForm Form;
        readonly Queue<Action<Form>> answers = new Queue<Action<Form>>();
        // Titles of dialogs that opened with no answer queued; they are closed so nothing hangs.
        readonly List<string> unexpected = new List<string>();

        // A startup answer is queued before the window shows, since Mono raises Shown inside Show.
        public static void Run(bool mapped, Action<Studio> script, string loaderFolder = null, Action<Form> startup = null) {
            Exception error = null;
            var ui = new Thread(() => {
                try { new Studio().Show(mapped, loaderFolder, startup, script); } catch (Exception ex) { error = ex; }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ui.Join();
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        void Show(bool mapped, string loaderFolder, Action<Form> startup, Action<Studio> script) {
            Map(mapped);
            Embedded.PrepareLoader();
            if (loaderFolder != null) Loader.SetFolder(loaderFolder);
            Form = new StudioForm();
            using (var answerer = new System.Windows.Forms.Timer { Interval = 50 }) {
                answerer.Tick += (s, e) => {
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible);
                    if (dialog == null) return;
                    if (answers.Count > 0) {
                        answers.Dequeue()(dialog);
                    } else {
                        unexpected.Add(dialog.Text);
                        dialog.Close();
                    }
                };
                answerer.Start();
                if (startup != null) answers.Enqueue(startup);
                Form.Show();
                try {
                    script(this);
                    Assert.Empty(unexpected);
                } finally {
                    if (!Form.IsDisposed) Form.Close();
                    foreach (Form left in Application.OpenForms.Cast<Form>().ToArray()) left.Dispose();
                    Map(true);
                }
            }
        }

        public static void Map(bool mapped) {
            Environment.SetEnvironmentVariable("WEBVIEW2_STANDIN_HOSTS", mapped ? "blockworlds.example=" + Site : null);
        }

        public WebView2 Web { get { return Form.Controls.OfType<WebView2>().Single(); } }

        public IEnumerable<Control> Page { get { return Web.Controls[0].Controls.Cast<Control>(); } }

        public bool Shows(string text) { return Page.Any(c => c.Text == text); }

        public void Until(Func<bool> done, string what) {
            var watch = Stopwatch.StartNew();
            while (!done()) {
                if (watch.Elapsed > TimeSpan.FromSeconds(10)) throw new TimeoutException("waited for " + what);
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public void Wait(int ms) {
            var watch = Stopwatch.StartNew();
            Until(() => watch.ElapsedMilliseconds >= ms, ms + " ms");
        }

        public void WaitFor(string text) { Until(() => Shows(text), "\"" + text + "\" on the page"); }

        public void Click(string text) {
            WaitFor(text);
            ((Button)Page.First(c => c.Text == text)).PerformClick();
        }

        // With no window manager the window has no X focus, so typed keys reach nothing.
        public void GiveFocus() { Process.Start("xdotool", "search --name ^CalleRia$ windowfocus").WaitForExit(); }

        public void Menu(string top, string item) {
            var menu = Form.Controls.OfType<MenuStrip>().Single();
            var items = ((ToolStripMenuItem)menu.Items.Cast<ToolStripItem>().First(i => i.Text == top)).DropDownItems;
            items.OfType<ToolStripMenuItem>().First(i => i.Text == item).PerformClick();
        }

        // Queues the answers to the next modal dialogs and runs the action that opens them, then
        // waits until they have been answered.
        public void Answer(Action opens, params Action<Form>[] answer) {
            foreach (Action<Form> next in answer) answers.Enqueue(next);
            opens();
            Until(() => answers.Count == 0, "a dialog");
        }

        public static IEnumerable<Control> All(Control parent) {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        public static void Press(Form dialog, string button) {
            All(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
        }

        // Mono's message box paints its text instead of holding it in a label.
        public static string Message(Form box) {
            return (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
        }
    }
}
