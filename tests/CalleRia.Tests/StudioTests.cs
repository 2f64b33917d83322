/*
 * xUnit tests that drive the CalleRia window through the Studio helper and check what the app does
 * around its WebView2 page. Each test starts a session with Studio.Run and works on the session it
 * gets back. It waits for page text, clicks links or menu items, and answers each native dialog
 * through callbacks given to Answer. It then asserts on settings, navigation, files or dialog
 * text. Some tests also touch state outside the window: the environment, the user's Downloads
 * folder and temporary files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace CalleRia.Tests {
    public class StudioTests {
        [Fact]
        public void LoadsTheEditorWithItsSettings() {
            Studio.Run(true, s => {
                s.WaitFor("Blockworlds Studio");
                CoreWebView2Settings settings = s.Web.CoreWebView2.Settings;
                // The leading space means the app's token is added at the end of the existing user
                // agent and does not replace it.
                Assert.EndsWith(" CalleRiaApp/1.1", settings.UserAgent);
                Assert.False(settings.AreDefaultScriptDialogsEnabled);
                Assert.False(settings.IsGeneralAutofillEnabled);
                Assert.False(settings.IsPasswordAutosaveEnabled);
                Assert.True(Directory.Exists(Path.Combine(Program.DataDir, "WebView2")));
                Assert.Equal("CalleRia", s.Form.Text);
            });
        }

        [Fact]
        public void NavigationStaysOnTheHomeHost() {
            Studio.Run(true, s => {
                s.WaitFor("Blockworlds Studio");
                var loaded = new List<string>();
                // A navigation is recorded only if it is still uncancelled when this handler runs,
                // so the list holds just what the app let through.
                s.Web.CoreWebView2.NavigationStarting += (o, e) => { if (!e.Cancel) loaded.Add(e.Uri); };
                s.Click("Help");
                s.Click("Back to the studio");
                // None of these four links may appear in the list checked below; only Help and
                // Back to the studio are expected from the clicks.
                foreach (string link in new[] { "Example.org", "Mail us", "A local file", "Gallery" }) s.Click(link);
                // The pause gives any popup window or blocked navigation time to show up before
                // the open forms are counted.
                s.Wait(300);
                Assert.Single(Application.OpenForms.Cast<Form>());     // no window of the web view's own
                foreach (string uri in new[] { "https://cdn.BLOCKWORLDS.example/a.js", "https://evilblockworlds.example/",
                                               "https://blockworlds.example.evil.test/", "data:text/html,hi" })
                    s.Web.CoreWebView2.Navigate(uri);
                // Traced: cdn.BLOCKWORLDS.example is a subdomain in other letter case and passes,
                // and data: passes. evilblockworlds.example only ends with the name, without a dot
                // before it, and blockworlds.example.evil.test only starts with it, so both are
                // dropped.
                Assert.Equal(new[] { "https://blockworlds.example/help.html", "https://blockworlds.example/studio.html",
                                     "https://cdn.BLOCKWORLDS.example/a.js", "data:text/html,hi" }, loaded);
            });
        }

        [Fact]
        public void OfflinePageLeadsBackHome() {
            Studio.Run(false, s => {
                // Run(false) starts with the home host unreachable, so the first load fails.
                s.WaitFor("A server with the specified hostname could not be found.");
                // Map(true) makes the host reachable again before the reload.
                Studio.Map(true);
                s.Menu("View", "Reload");
                s.WaitFor("Blockworlds Studio");
                // On the editor Reload reloads it, and the failure brings the offline page back.
                Action offline = () => { Studio.Map(false); s.Menu("View", "Reload"); s.WaitFor("Try again"); Studio.Map(true); };
                offline();
                s.Click("Try again");
                s.WaitFor("Blockworlds Studio");
                offline();
                // The window must hold focus so that SendKeys reaches it, and the focus sits on
                // the offline page's only button to show that Ctrl+R works from there too.
                s.GiveFocus();
                s.Page.OfType<Button>().Single().Focus();
                SendKeys.Send("^r");
                s.WaitFor("Blockworlds Studio");
            });
        }

        [Fact]
        public void CrashedRendererReloads() {
            Studio.Run(true, s => {
                s.WaitFor("Blockworlds Studio");
                int loads = 0;
                // Counts every navigation that starts after the editor has loaded.
                s.Web.CoreWebView2.NavigationStarting += (o, e) => loads++;
                // Losing the browser process must not start a reload, while a lost renderer must
                // start exactly one.
                Fail(s, CoreWebView2ProcessFailedKind.BrowserProcessExited);
                Assert.Equal(0, loads);
                Fail(s, CoreWebView2ProcessFailedKind.RenderProcessExited);
                Assert.Equal(1, loads);
            });
        }

        // The stand-in has no renderer to lose, so the event is raised as the runtime would.
        static void Fail(Studio s, CoreWebView2ProcessFailedKind kind) {
            // The kind is set through the property's setter by reflection, and the event's backing
            // delegate is then invoked directly.
            var failed = new CoreWebView2ProcessFailedEventArgs();
            typeof(CoreWebView2ProcessFailedEventArgs).GetProperty("ProcessFailedKind").SetValue(failed, kind);
            // GetValue gives null when nothing has subscribed, so this call depends on the app
            // having a ProcessFailed handler.
            var handlers = (EventHandler<CoreWebView2ProcessFailedEventArgs>)typeof(CoreWebView2)
                .GetField("ProcessFailed", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(s.Web.CoreWebView2);
            handlers(s.Web.CoreWebView2, failed);
        }

        [Fact]
        public void DownloadsGoThroughTheSaveDialog() {
            // Any castle.json left from an earlier run is removed so that the check at the end
            // cannot pass or fail on stale files.
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(downloads);
            File.Delete(Path.Combine(downloads, "castle.json"));
            // A fresh file name per run keeps the comparison below from reading an old save.
            string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            Studio.Run(true, s => {
                string[] types = null;
                // Judging by the calls, the callbacks receive the windows that open in order. Here
                // that is only the save dialog, whose file types are read before the file is
                // saved.
                s.Answer(() => s.Click("Download castle.json"), dialog => { types = Types(dialog); SaveAs(dialog, target); });
                Assert.Equal(new[] { "JSON file (*.json)", "All files (*.*)" }, types);
                string castle = File.ReadAllText(Path.Combine(Studio.Site, "castle.json"));
                // Until keeps polling, because the download is written after the dialog closes;
                // the text names what was awaited.
                s.Until(() => File.Exists(target) && File.ReadAllText(target) == castle, "the saved file");

                s.Answer(() => s.Click("Download castle.json"), dialog => Studio.Press(dialog, "Cancel"));
                string warning = null;
                // The second callback handles the message box that follows the failed save of a
                // missing file.
                s.Answer(() => s.Click("Download missing.json"), dialog => SaveAs(dialog, target + ".missing"),
                         box => { warning = Studio.Message(box); Studio.Press(box, "OK"); });
                Assert.StartsWith("Could not save that file", warning);
                // Had Cancel let the second download go on, it would have landed before the third failed.
                Assert.False(File.Exists(Path.Combine(downloads, "castle.json")));
            });
            File.Delete(target);
        }

        /// <summary>
        /// Picks the combo box whose items include the all-files entry, which is the file type
        /// list, and returns its item texts.
        /// </summary>
        static string[] Types(Form dialog) {
            return Studio.All(dialog).OfType<ComboBox>().Select(c => c.Items.Cast<object>().Select(i => i.ToString()).ToArray())
                         .First(items => items.Contains("All files (*.*)"));
        }

        static void SaveAs(Form dialog, string path) {
            // The first editable drop-down combo box is taken as the file name field.
            Studio.All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            Studio.Press(dialog, "Save");
        }

        [Fact]
        public void ScriptDialogsAreAnsweredNatively() {
            Studio.Run(true, s => {
                string said = null;
                // The alert text comes back as the native box's message.
                s.Answer(() => s.Click("Alert"), box => { said = Studio.Message(box); Studio.Press(box, "OK"); });
                Assert.Equal("Saved!", said);
                s.Answer(() => s.Click("Confirm"), box => Studio.Press(box, "OK"));
                // The confirm result is shown on the page as text, so OK leads to true and Cancel
                // to false.
                s.WaitFor("true");
                s.Answer(() => s.Click("Confirm"), box => Studio.Press(box, "Cancel"));
                s.WaitFor("false");
                s.Answer(() => s.Click("Prompt"), box => {
                    Studio.All(box).OfType<TextBox>().Single().Text = "Tower";
                    Studio.Press(box, "OK");
                });
                s.WaitFor("Tower");
                s.Answer(() => s.Click("Prompt"), box => Studio.Press(box, "Cancel"));
                // Cancelling the prompt gives null, which the page shows as text.
                s.WaitFor("null");
            });
        }

        [Fact]
        public void AppMenuShowsAboutHidesAndQuits() {
            Studio.Run(true, s => {
                string about = null;
                s.Answer(() => s.Menu("CalleRia", "About CalleRia"), box => { about = Studio.Message(box); Studio.Press(box, "OK"); });
                Assert.StartsWith("Version 1.1", about);
                // Minimizing takes a window manager; Hide is asked again until it has started.
                using (Process wm = Process.Start("openbox", "--sm-disable")) {
                    s.Until(() => {
                        s.Menu("CalleRia", "Hide CalleRia");
                        s.Wait(200);
                        return s.Form.WindowState == FormWindowState.Minimized;
                    }, "the window minimized");
                    // The window manager is stopped once the window is minimized; the using block
                    // then disposes the Process object.
                    wm.Kill();
                }
                s.Menu("CalleRia", "Quit CalleRia");
                // Quit is only seen to work once the form is disposed.
                s.Until(() => s.Form.IsDisposed, "the window to close");
            });
        }

        [Fact]
        public void EditMenuReplaysKeysIntoThePage() {
            Studio.Run(true, s => {
                s.WaitFor("My castle");
                TextBox name = s.Page.OfType<TextBox>().Single();
                s.GiveFocus();
                name.Focus();
                // Clearing the selection first means only the menu's Select All can make the whole
                // text selected.
                name.Select(0, 0);
                s.Menu("Edit", "Select All");
                s.Until(() => name.SelectedText == "My castle", "the text selected");
                // Cut and then Paste go through the clipboard, so the name is first emptied and
                // then restored to the same text.
                s.Menu("Edit", "Cut");
                s.Until(() => name.Text == "", "the text cut");
                s.Menu("Edit", "Paste");
                s.Until(() => name.Text == "My castle", "the text pasted");
            });
        }

        [Fact]
        public void DeveloperToolsOpenTheirWindow() {
            Studio.Run(true, s => {
                s.WaitFor("Blockworlds Studio");
                s.Menu("View", "Developer Tools");
                Form tools = null;
                // The assignment inside the condition keeps the form that was found for the assert
                // below.
                s.Until(() => (tools = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text.StartsWith("DevTools"))) != null, "dev tools");
                Assert.Equal("DevTools - https://blockworlds.example/studio.html", tools.Text);
            });
        }

        [Fact]
        public void WithoutAWebViewTheWindowCloses() {
            string asked = null, error = null;
            // Points the runtime lookup at a folder that does not exist, so no web view can start;
            // the variable is cleared in finally so later tests are not affected.
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", "/nonexistent/webview2");
            try {
                // The box shown here is answered No, and the window is then expected to close by
                // itself.
                Studio.Run(true, s => s.Until(() => s.Form.IsDisposed, "the window to close"), null,
                           box => { asked = Studio.Message(box); Studio.Press(box, "No"); });
            } finally {
                Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null);
            }
            Assert.Contains("needs the Microsoft Edge WebView2 Runtime", asked);

            // A new empty directory is passed where the first run passed null, and the app then
            // reports that it could not start its web view.
            string empty = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            Studio.Run(true, s => s.Until(() => s.Form.IsDisposed, "the window to close"), empty,
                       box => { error = Studio.Message(box); Studio.Press(box, "OK"); });
            Assert.StartsWith("CalleRia could not start its web view.", error);
        }
    }
}
