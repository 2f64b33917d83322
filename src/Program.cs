/*
 * Hosts the web editor in a WebView2 control inside a Windows Forms window. Main attaches the
 * embedded-assembly resolver and creates the data folder, then Run stages the native loader and
 * opens StudioForm. The constructor restores the saved bounds and builds the menu. OnShown starts
 * presence and creates the web view, and from then on WebView2 events drive the form: navigation
 * is limited to the home host, failed loads switch to an offline page, and downloads and script
 * dialogs are answered with native dialogs. The showingOffline flag links the reload, navigation
 * and failure handlers, and closing saves the window bounds and disposes presence.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Media;
using System.Net;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CalleRia {
    static class Program {
        // The app is a window onto the web editor. Navigation in the WebView is kept to the home
        // host so the window cannot become a general purpose browser.
        public const string HomeUrl  = "https://blockworlds.example/studio.html";
        public const string HomeHost = "blockworlds.example";
        public const string AppName  = "CalleRia";
        /// <summary>
        /// Appended to WebView2's default user agent in OnShown, so the site sees the normal
        /// browser string plus this tag.
        /// </summary>
        public const string UserAgentTag = "CalleRiaApp/1.1";

        /// <summary>
        /// Shared by the WebView2 profile, the staged loader and window.txt; Main creates it before
        /// any of them is used.
        /// </summary>
        public static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalleRia");

        /// <summary>
        /// Windows Forms and the WebView2 control need their UI thread in a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        static void Main() {
            // Before anything else: the WebView2 assemblies are embedded as resources, so the
            // resolver has to be attached before any method naming their types is compiled.
            AppDomain.CurrentDomain.AssemblyResolve += Embedded.ResolveAssembly;
            Application.EnableVisualStyles();
            // Must be called before any window is created, which is why it comes before Run.
            Application.SetCompatibleTextRenderingDefault(false);
            // WebView2 writes its browser profile and caches here.
            Directory.CreateDirectory(DataDir);
            Run();
        }

        // Its own method so the assembly references inside it are only bound once Main has attached
        // the resolver and placed the loader DLL.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Run() {
            // SetLoaderDllFolderPath only counts if it is called before the first WebView2
            // environment is created, and that happens later, in StudioForm.OnShown.
            Embedded.PrepareLoader();
            Application.Run(new StudioForm());
        }

        public static void OpenInBrowser(string url) {
            // Hands the URL to the shell, which opens the default browser or mail client; any
            // failure is swallowed, so a link that cannot be opened does nothing.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch {}
        }
    }

    // Loads referenced assemblies from the exe's embedded "lib." resources and stages the native
    // WebView2 loader from its "native." resources.
    static class Embedded {
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs args) {
            // A request such as "Microsoft.Web.WebView2.Core, Version=..., Culture=neutral" is
            // reduced to its simple name, giving resource "lib.Microsoft.Web.WebView2.Core.dll";
            // returning null for names with no embedded resource lets normal resolution fail.
            string resource = new AssemblyName(args.Name).Name + ".dll";
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("lib." + resource)) {
                if (input == null) return null;
                byte[] bytes = new byte[input.Length];
                input.Read(bytes, 0, bytes.Length);
                return Assembly.Load(bytes);
            }
        }

        public static void PrepareLoader() {
            // Picks the loader for the running process rather than the OS, so a 32-bit process on
            // 64-bit Windows gets x86; every other architecture falls through to x64.
            string arch =
                RuntimeInformation.ProcessArchitecture == Architecture.X86   ? "x86" :
                RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
            // Extracted per build so an updated exe never runs against a stale loader, but kept
            // between runs so the loader is only unpacked the one time anyway.
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string folder  = Path.Combine(Program.DataDir, "runtime", version, arch);
            string file    = Path.Combine(folder, "WebView2Loader.dll");
            try {
                if (!File.Exists(file)) {
                    Directory.CreateDirectory(folder);
                    using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("native." + arch + ".WebView2Loader.dll"))
                    using (FileStream output = File.Create(file + ".tmp")) input.CopyTo(output);
                    // The copy goes to a .tmp file that is renamed only once it is finished, so an
                    // interrupted extraction never leaves a partial WebView2Loader.dll for
                    // File.Exists to accept on the next run.
                    File.Move(file + ".tmp", file);
                }
            } catch {
            }
            // Reached even when extraction threw, because the catch above swallows everything.
            Loader.SetFolder(folder);
        }
    }

    // Split out of Embedded so the WebView2 assembly is only bound when this call is actually made.
    static class Loader {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetFolder(string dir) { CoreWebView2Environment.SetLoaderDllFolderPath(dir); }
    }

    sealed class StudioForm : Form {
        readonly WebView2 web;
        /// <summary>
        /// Set when the offline page is loaded and cleared by any navigation to the home host;
        /// while it is set, Reload and Ctrl+R navigate to HomeUrl instead of reloading.
        /// </summary>
        bool showingOffline;
        // Presence reported over Discord's IPC pipe.
        readonly DiscordRpc discord = new DiscordRpc();

        public StudioForm() {
            Text = "CalleRia";
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
            BackColor = Color.FromArgb(220, 228, 239);          // matches the page while it loads
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            Size = new Size(1280, 820);
            MinimumSize = new Size(900, 600);
            // Runs after the defaults above, so a saved position overrides CenterScreen and the
            // 1280x820 size; when there is no usable saved file, those defaults stay.
            WindowBounds.Restore(this);

            web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
            // Added before the menu because WinForms docks the last-added control first, so the
            // MenuStrip takes the top edge and the Fill web view gets the rest.
            Controls.Add(web);
            Controls.Add(BuildMenu());                          // MenuStrip docks to the top
        }

        // ---------------------------------------------------------------- menus

        MenuStrip BuildMenu() {
            // System mode draws the menu with the native Windows look instead of the default
            // Professional renderer.
            var menu = new MenuStrip { RenderMode = ToolStripRenderMode.System };

            var app = new ToolStripMenuItem("CalleRia");
            app.DropDownItems.Add(new ToolStripMenuItem("About CalleRia", null, (s, e) => ShowAbout()));
            app.DropDownItems.Add(new ToolStripSeparator());
            // Ctrl+H minimizes rather than hiding, so the window stays on the taskbar.
            app.DropDownItems.Add(new ToolStripMenuItem("Hide CalleRia", null,
                (s, e) => WindowState = FormWindowState.Minimized) { ShortcutKeys = Keys.Control | Keys.H });
            app.DropDownItems.Add(new ToolStripSeparator());
            app.DropDownItems.Add(new ToolStripMenuItem("Quit CalleRia", null,
                (s, e) => Close()) { ShortcutKeys = Keys.Control | Keys.Q });

            var edit = new ToolStripMenuItem("Edit");
            // These items only display their shortcut text; a click replays the keystroke into the
            // web view through SendKeys.
            edit.DropDownItems.Add(EditItem("Undo", "Ctrl+Z", "^z"));
            edit.DropDownItems.Add(EditItem("Redo", "Ctrl+Y", "^y"));
            edit.DropDownItems.Add(new ToolStripSeparator());
            edit.DropDownItems.Add(EditItem("Cut", "Ctrl+X", "^x"));
            edit.DropDownItems.Add(EditItem("Copy", "Ctrl+C", "^c"));
            edit.DropDownItems.Add(EditItem("Paste", "Ctrl+V", "^v"));
            edit.DropDownItems.Add(EditItem("Select All", "Ctrl+A", "^a"));

            var view = new ToolStripMenuItem("View");
            view.DropDownItems.Add(new ToolStripMenuItem("Reload", null,
                (s, e) => GoHomeOrReload()) { ShortcutKeyDisplayString = "Ctrl+R" });
            view.DropDownItems.Add(new ToolStripMenuItem("Developer Tools", null,
                (s, e) => web.CoreWebView2?.OpenDevToolsWindow()) { ShortcutKeyDisplayString = "F12" });

            menu.Items.Add(app);
            menu.Items.Add(edit);
            menu.Items.Add(view);
            return menu;
        }

        // Routes an Edit command to whichever input currently has focus in the web view by sending
        // its keystroke.
        ToolStripMenuItem EditItem(string text, string keys, string send) {
            return new ToolStripMenuItem(text, null, (s, e) => {
                web.Focus();
                // In SendKeys syntax ^ stands for Ctrl, so "^z" types Ctrl+Z into whatever the
                // page has focused.
                BeginInvoke((Action)(() => SendKeys.Send(send)));   // after the menu releases focus
            }) { ShortcutKeyDisplayString = keys };
        }

        void ShowAbout() {
            MessageBox.Show(this,
                "Version " + Application.ProductVersion + "\n\n" +
                "Build worlds out of blocks and spheres, save them as JSON, and send them to blockworlds.example to be reviewed.\n\n" +
                "The editor is loaded from blockworlds.example, so it is always the current version.",
                "About CalleRia", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ---------------------------------------------------------------- web

        protected override async void OnShown(EventArgs e) {
            base.OnShown(e);
            // Started even if the web view fails below; the Close calls on those paths still reach
            // OnFormClosing, which disposes it.
            discord.Start();
            try {
                // A null browser folder uses the installed WebView2 Runtime, and the user-data
                // folder keeps the profile, cookies and cache under DataDir.
                var env = await CoreWebView2Environment.CreateAsync(
                    null, Path.Combine(Program.DataDir, "WebView2"), null);
                await web.EnsureCoreWebView2Async(env);
            } catch (WebView2RuntimeNotFoundException) {
                if (MessageBox.Show(this,
                        "CalleRia needs the Microsoft Edge WebView2 Runtime, which comes with " +
                        "Windows 11 and up-to-date Windows 10 but is missing here.\n\n" +
                        "Open the download page now?",
                        Program.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) {
                    Program.OpenInBrowser("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                }
                Close();
                return;
            } catch (Exception ex) {
                MessageBox.Show(this, "CalleRia could not start its web view.\n\n" + ex.Message,
                                Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            // Every setting and handler below is in place before the first Navigate, so the very
            // first load already passes through them.
            CoreWebView2 core = web.CoreWebView2;
            CoreWebView2Settings setting = core.Settings;
            // Keeps the stock string and appends the tag after a space, e.g. "<stock agent>
            // CalleRiaApp/1.1".
            setting.UserAgent = setting.UserAgent + " " + Program.UserAgentTag;
            setting.AreDevToolsEnabled = true;
            setting.AreDefaultContextMenusEnabled = true;
            setting.IsStatusBarEnabled = false;
            setting.AreDefaultScriptDialogsEnabled = false;     // confirm/prompt flow through ourselves
            // With these off, the page's form fields are not offered browser autofill or password
            // saving.
            setting.IsGeneralAutofillEnabled = false;
            setting.IsPasswordAutosaveEnabled = false;

            core.NavigationStarting += OnNavigationStarting;
            core.NavigationCompleted += OnNavigationCompleted;
            core.NewWindowRequested  += OnNewWindow;
            core.DownloadStarting    += OnDownloadStarting;
            core.ScriptDialogOpening += OnScriptDialog;
            // The window title stays fixed whatever the page's title is.
            core.DocumentTitleChanged += (s, a) => { };
            // Only a crashed or unresponsive renderer triggers recovery; other failure kinds, such
            // as the browser process exiting, are ignored here.
            core.ProcessFailed += (s, a) => {
                if (a.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
                    a.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive) {
                    GoHomeOrReload();
                }
            };
            web.KeyDown += (s, a) => {
                // Ctrl+R on the offline page goes back to the editor.
                if (a.Control && a.KeyCode == Keys.R && showingOffline) {
                    // Marked handled once acted on, so the keystroke goes no further.
                    a.Handled = true;
                    GoHomeOrReload();
                }
            };

            core.Navigate(Program.HomeUrl);
        }

        // After a failure screen, "Reload" goes back to the editor rather than reloading the
        // offline page.
        void GoHomeOrReload() {
            // Guards against menu clicks that arrive before OnShown has finished creating the
            // core.
            if (web.CoreWebView2 == null) return;
            if (showingOffline) {
                web.CoreWebView2.Navigate(Program.HomeUrl);
            } else {
                web.CoreWebView2.Reload();
            }
        }

        static bool IsOurs(Uri u) {
            if (u == null) return false;
            // about:, data: and blob: URLs have no host to check and are treated as the page's
            // own, so they navigate in place.
            if (u.Scheme == "about" || u.Scheme == "data" || u.Scheme == "blob") return true;
            string h = u.Host.ToLowerInvariant();
            return h == Program.HomeHost || h.EndsWith("." + Program.HomeHost);
        }

        void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e) {
            Uri target;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out target)) return;

            if (IsOurs(target)) {
                // A navigation to the home host clears the offline flag, including the Try again
                // button's jump to HomeUrl; the offline page's own data: load has no host and keeps it.
                if (target.Host.Length > 0) showingOffline = false;
                return;
            }
            // Anything not going to the home host stays out of the app: web and mail links open
            // in the real browser instead.
            e.Cancel = true;
            // Any other scheme is cancelled and nothing is opened.
            if (target.Scheme == "http" || target.Scheme == "https" || target.Scheme == "mailto")
                Program.OpenInBrowser(e.Uri);
        }

        void OnNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e) {
            e.Handled = true;                                   // never let a page pop its own window
            Uri target;
            // Only http and https go to the browser, with no IsOurs check, so even a home-host
            // link that asks for a new window opens outside the app.
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out target) &&
                (target.Scheme == "http" || target.Scheme == "https")) {
                Program.OpenInBrowser(e.Uri);
            }
        }

        // Swaps in our own page when the editor cannot be reached, instead of WebView2's bare
        // "This site can't be reached". Not while the offline page is already showing.
        void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e) {
            if (e.IsSuccess || showingOffline) return;
            if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;  // navigated away

            showingOffline = true;
            // OfflinePage HTML-encodes Describe's text before putting it into the markup.
            web.CoreWebView2.NavigateToString(OfflinePage(Describe(e.WebErrorStatus)));
        }

        static string Describe(CoreWebView2WebErrorStatus s) {
            // Related statuses share one message, e.g. ConnectionAborted and ConnectionReset both
            // read "The network connection was lost.", and any unlisted status shows its enum
            // name, such as "Could not load the page (Unknown)."
            switch (s) {
                case CoreWebView2WebErrorStatus.Disconnected:             return "The Internet connection appears to be offline.";
                case CoreWebView2WebErrorStatus.HostNameNotResolved:      return "A server with the specified hostname could not be found.";
                case CoreWebView2WebErrorStatus.CannotConnect:            return "Could not connect to the server.";
                case CoreWebView2WebErrorStatus.Timeout:                  return "The request timed out.";
                case CoreWebView2WebErrorStatus.ConnectionAborted:
                case CoreWebView2WebErrorStatus.ConnectionReset:          return "The network connection was lost.";
                case CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect:
                case CoreWebView2WebErrorStatus.CertificateExpired:
                case CoreWebView2WebErrorStatus.ClientCertificateContainsErrors:
                case CoreWebView2WebErrorStatus.CertificateRevoked:
                case CoreWebView2WebErrorStatus.CertificateIsInvalid:     return "A secure connection to the server could not be made.";
                default:                                                  return "Could not load the page (" + s + ").";
            }
        }

        static string OfflinePage(string error) {
            // Styles are inline and nothing is fetched from outside; the Try again button sets
            // location.href to HomeUrl, which OnNavigationStarting accepts as ours.
            return
@"<html><head><meta charset=""utf-8""><style>
body{margin:0;height:100vh;display:flex;align-items:center;justify-content:center;
     background:repeating-linear-gradient(45deg,#dce4ef 0 9px,#d2dcea 9px 18px);
     font:13px/1.6 ""Trebuchet MS"",system-ui,sans-serif;color:#2b3a4a}
.c{background:#fff;border:1px solid #b9c3d1;box-shadow:4px 4px 0 #0000001f;
   padding:26px 30px;max-width:430px;text-align:center}
h1{margin:0 0 8px;font-size:19px;color:#12539c}
p{margin:0 0 16px;color:#5b6a7b}
button{background:linear-gradient(#ffd75e,#e8a91d);border:1px solid #b8860b;
       border-radius:3px;padding:9px 20px;font:bold 14px inherit;cursor:pointer}
code{background:#eef2f7;padding:1px 5px;border-radius:2px;font-size:12px}
</style></head><body><div class=""c"">
<h1>Cannot reach blockworlds.example</h1>
<p>CalleRia loads the editor from the site, so it needs a connection.</p>
<p><code>" + WebUtility.HtmlEncode(error) + @"</code></p>
<button onclick=""location.href='" + Program.HomeUrl + @"'"">Try again</button>
</div></body></html>";
        }

        void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e) {
            // Taken before the handler returns, so the event args can still be changed inside the
            // BeginInvoke callback below.
            CoreWebView2Deferral deferral = e.GetDeferral();
            // Handled hides WebView2's own download UI.
            e.Handled = true;

            // The deferral holds the download until the save dialog below has been answered.
            string suggested = Path.GetFileName(e.ResultFilePath);

            // Posted to the UI message loop so the modal dialog does not run inside the WebView2
            // event callback.
            BeginInvoke((Action)(() => {
                try {
                    using (var dialog = new SaveFileDialog()) {
                        dialog.FileName = suggested;
                        dialog.InitialDirectory = DownloadsFolder();
                        // For example, a suggested "castle.json" gives "JSON file
                        // (*.json)|*.json|All files (*.*)|*.*", and a name with no extension gets
                        // only the All files filter.
                        dialog.Filter = string.IsNullOrEmpty(Path.GetExtension(suggested))
                            ? "All files (*.*)|*.*"
                            : Path.GetExtension(suggested).TrimStart('.').ToUpperInvariant() + " file (*" + Path.GetExtension(suggested) + ")|*" + Path.GetExtension(suggested) + "|All files (*.*)|*.*";
                        dialog.OverwritePrompt = true;
                        if (dialog.ShowDialog(this) == DialogResult.OK) {
                            e.ResultFilePath = dialog.FileName;
                            // Chime once the file has actually landed.
                            CoreWebView2DownloadOperation op = e.DownloadOperation;
                            // Only the Completed and Interrupted states are acted on; the
                            // in-progress state is ignored.
                            op.StateChanged += (s, a) => {
                                if (op.State == CoreWebView2DownloadState.Completed) {
                                    SystemSounds.Asterisk.Play();
                                } else if (op.State == CoreWebView2DownloadState.Interrupted) {
                                    // Posted with BeginInvoke so the message box opens from the
                                    // message loop rather than inside the state-change callback.
                                    BeginInvoke((Action)(() => MessageBox.Show(this,
                                        "Could not save that file\n\n" + op.InterruptReason,
                                        Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning)));
                                }
                            };
                        } else {
                            e.Cancel = true;
                        }
                    }
                } catch (Exception ex) {
                    // Any failure while showing the dialog or setting the path cancels the
                    // download before the error is shown.
                    e.Cancel = true;
                    MessageBox.Show(this, "Could not save that file\n\n" + ex.Message,
                                    Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                } finally {
                    // Completed on every path, so the held download goes ahead or is cancelled
                    // whatever happened above.
                    deferral.Complete();
                }
            }));
        }

        static string DownloadsFolder() {
            // Builds the usual profile\Downloads path directly; if that folder is missing, the
            // Documents folder is used.
            string guess = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            return Directory.Exists(guess) ? guess : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        // alert/confirm/prompt are turned off in settings; these stand in for them when the editor
        // calls one.
        void OnScriptDialog(object sender, CoreWebView2ScriptDialogOpeningEventArgs e) {
            // The deferral keeps the page's script waiting until the native dialog below has been
            // answered.
            CoreWebView2Deferral deferral = e.GetDeferral();
            BeginInvoke((Action)(() => {
                try {
                    switch (e.Kind) {
                        case CoreWebView2ScriptDialogKind.Alert:
                            MessageBox.Show(this, e.Message, Program.AppName, MessageBoxButtons.OK);
                            break;
                        case CoreWebView2ScriptDialogKind.Confirm:
                        // Beforeunload uses the same OK/Cancel choice: accepting lets the page
                        // leave and cancelling keeps it.
                        case CoreWebView2ScriptDialogKind.Beforeunload:
                            if (MessageBox.Show(this, e.Message, Program.AppName,
                                    MessageBoxButtons.OKCancel) == DialogResult.OK) e.Accept();
                            break;
                        case CoreWebView2ScriptDialogKind.Prompt: {
                            // PromptBox returns null on Cancel, which leaves the dialog
                            // unaccepted, so prompt() yields null in the page.
                            string value = PromptBox.Ask(this, e.Message, e.DefaultText);
                            if (value != null) { e.ResultText = value; e.Accept(); }
                            break;
                        }
                    }
                } finally {
                    deferral.Complete();
                }
            }));
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // Written on every close request, including those from OnShown's failure paths.
            WindowBounds.Save(this);
            discord.Dispose();
            base.OnFormClosing(e);
        }
    }

    // Remembers where the studio window was, so size and position carry between runs the way a
    // native app's do.
    static class WindowBounds {
        /// <summary>
        /// Holds a single line "x,y,width,height,max|normal", e.g. "100,80,1280,820,normal".
        /// </summary>
        static string FilePath { get { return Path.Combine(Program.DataDir, "window.txt"); } }

        public static void Restore(Form f) {
            try {
                // A missing, short or non-numeric saved file throws and is swallowed, leaving the
                // constructor's defaults in place.
                string[] p = File.ReadAllText(FilePath).Split(',');
                var b = new Rectangle(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]));
                bool maximized = p.Length > 4 && p[4] == "max";
                foreach (Screen s in Screen.AllScreens) {        // still on a connected display?
                    // Applied only when the saved rectangle overlaps some screen's working area,
                    // so a window saved on a monitor that is no longer connected opens centered
                    // instead.
                    if (s.WorkingArea.IntersectsWith(b)) {
                        f.StartPosition = FormStartPosition.Manual;
                        f.Bounds = b;
                        if (maximized) f.WindowState = FormWindowState.Maximized;
                        break;
                    }
                }
            } catch {
            }
        }

        public static void Save(Form f) {
            try {
                // RestoreBounds gives the normal-state rectangle while the window is maximized or
                // minimized, so it reopens at its restored size; a minimized window is saved as
                // "normal".
                Rectangle b = f.WindowState == FormWindowState.Normal ? f.Bounds : f.RestoreBounds;
                File.WriteAllText(FilePath, b.X + "," + b.Y + "," + b.Width + "," + b.Height + "," +
                    (f.WindowState == FormWindowState.Maximized ? "max" : "normal"));
            } catch {
            }
        }
    }

    // WinForms has no InputBox; this is a small modal prompt for the editor's own prompt() calls.
    static class PromptBox {
        public static string Ask(IWin32Window owner, string message, string value) {
            using (var f = new Form()) {
                f.Text = Program.AppName;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MinimizeBox = f.MaximizeBox = false;
                f.ShowInTaskbar = false;
                f.AutoScaleMode = AutoScaleMode.Dpi;
                // The layout below is set for this client width: the Cancel button ends at 326 +
                // 80 = 406, leaving a 14-pixel right margin that matches the left one.
                f.ClientSize = new Size(420, 132);

                var label = new Label { Text = message, Left = 14, Top = 12, Width = 392, Height = 40 };
                var box   = new TextBox { Text = value ?? "", Left = 14, Top = 56, Width = 392 };
                var ok    = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 236, Top = 92, Width = 80 };
                var cancel= new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 326, Top = 92, Width = 80 };
                f.Controls.AddRange(new Control[] { label, box, ok, cancel });
                // Enter and Esc close the dialog as OK and Cancel.
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                // Returns null on Cancel, Esc or the close box, which OnScriptDialog treats as a
                // declined prompt; box.Text is read before the using block disposes the form.
                return f.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
            }
        }
    }
}
