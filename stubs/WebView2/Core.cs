/*
 * STAND-IN, not the WebView2 runtime: the real one is a browser engine that exists only on
 * Windows. This keeps the names and signatures of the members CalleRia calls and does their work
 * plainly: documents are fetched over the network (or, for the one host named in
 * WEBVIEW2_STANDIN_HOSTS=host=folder, read from that folder) and shown by the WebView2 control as
 * labels, buttons and text boxes. There is no renderer process, so ProcessFailed is never raised.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
    public class CoreWebView2Environment {
        static string loaderFolder;

        public static void SetLoaderDllFolderPath(string folderPath) { loaderFolder = folderPath; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder,
                                                                CoreWebView2EnvironmentOptions options) {
            // Like the real loader, nothing starts without WebView2Loader.dll in the folder set above.
            if (!File.Exists(Path.Combine(loaderFolder ?? AppDomain.CurrentDomain.BaseDirectory, "WebView2Loader.dll")))
                throw new DllNotFoundException("Unable to load DLL 'WebView2Loader.dll'.");
            // The real runtime honours this variable too: it names the browser to use instead.
            string browser = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (browser != null && !Directory.Exists(browser))
                throw new WebView2RuntimeNotFoundException("No WebView2 Runtime installation was found in " + browser + ".");
            // A null userDataFolder throws here. The real runtime instead uses a default folder
            // beside the executable.
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    /// <summary>
    /// Empty in this stub, and CreateAsync ignores it. The real options class carries settings such
    /// as AdditionalBrowserArguments and Language.
    /// </summary>
    public class CoreWebView2EnvironmentOptions {
    }

    public class WebView2RuntimeNotFoundException : Exception {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2Settings {
        /// <summary>
        /// A fixed string here. The real default is the user agent of the Edge browser behind the
        /// runtime.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2StandIn/1.0";
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    // Holds the page's next step until the program completes it; raisers call Release after the
    // event so that step runs at once when no handler took the deferral.
    public class CoreWebView2Deferral {
        Action then;
        internal bool Taken;

        internal CoreWebView2Deferral(Action then) { this.then = then; }

        public void Complete() {
            Action step = then;
            then = null;
            step?.Invoke();
        }

        internal void Release() { if (!Taken) Complete(); }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public class CoreWebView2ScriptDialogOpeningEventArgs : EventArgs {
        internal CoreWebView2Deferral Deferral;
        internal bool Accepted;
        public CoreWebView2ScriptDialogKind Kind { get; internal set; }
        public string Message { get; internal set; }
        public string DefaultText { get; internal set; }
        public string ResultText { get; set; }
        public void Accept() { Accepted = true; }
        public CoreWebView2Deferral GetDeferral() { Deferral.Taken = true; return Deferral; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs {
        internal CoreWebView2Deferral Deferral;
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        public string ResultFilePath { get; set; }
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
        public CoreWebView2Deferral GetDeferral() { Deferral.Taken = true; return Deferral; }
    }

    public class CoreWebView2DownloadOperation {
        public CoreWebView2DownloadState State { get; private set; }
        public CoreWebView2DownloadInterruptReason InterruptReason { get; private set; }
        public event EventHandler<object> StateChanged;

        internal void Finish(CoreWebView2DownloadInterruptReason reason) {
            InterruptReason = reason;
            State = reason == CoreWebView2DownloadInterruptReason.None ? CoreWebView2DownloadState.Completed : CoreWebView2DownloadState.Interrupted;
            StateChanged?.Invoke(this, null);
        }
    }

    public enum CoreWebView2WebErrorStatus {
        Unknown, CertificateCommonNameIsIncorrect, CertificateExpired, ClientCertificateContainsErrors, CertificateRevoked,
        CertificateIsInvalid, Timeout, ConnectionAborted, ConnectionReset, Disconnected, CannotConnect, HostNameNotResolved,
        OperationCanceled
    }

    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

    public enum CoreWebView2DownloadInterruptReason { None, FileFailed, NetworkFailed, ServerBadContent }

    public enum CoreWebView2ScriptDialogKind { Alert, Confirm, Prompt, Beforeunload }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

    public class CoreWebView2 {
        readonly WinForms.WebView2 host;
        string source = "about:blank", document = "";

        internal CoreWebView2(WinForms.WebView2 host) { this.host = host; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2ScriptDialogOpeningEventArgs> ScriptDialogOpening;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public void Navigate(string uri) {
            var start = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            // Raised synchronously here, before Navigate returns. The real runtime raises
            // NavigationStarting asynchronously, after the call.
            NavigationStarting?.Invoke(this, start);
            if (start.Cancel) return;
            source = uri;
            string agent = Settings.UserAgent;
            Task.Run(() => Fetch(new Uri(uri), agent)).ContinueWith(load => host.BeginInvoke((Action)(() => {
                if (load.IsFaulted) Completed(false, StatusOf(load.Exception.InnerException));
                else Show(Encoding.UTF8.GetString(load.Result));
            })));
        }

        // As in the runtime, the string loads as a data: URI that raises NavigationStarting and
        // that Reload loads again.
        public void NavigateToString(string htmlContent) {
            Navigate("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent)));
        }

        public void Reload() { Navigate(source); }

        /// <summary>
        /// Opens a plain form listing the source, the user agent and the stored document text,
        /// rather than the browser's DevTools.
        /// </summary>
        public void OpenDevToolsWindow() {
            if (!Settings.AreDevToolsEnabled) return;
            var tools = new Form { Text = "DevTools - " + source, Size = new Size(760, 520) };
            tools.Controls.Add(new TextBox {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
                Text = source + "\r\n" + Settings.UserAgent + "\r\n\r\n" + document.Replace("\n", "\r\n")
            });
            tools.Show();
        }

        void Show(string html) {
            document = html;
            host.Render(html, new Uri(source));
            // Raised for every loaded document that has a title element, even when the title is
            // unchanged. The real event fires only when the title changes.
            if (Regex.IsMatch(html, @"<title>[\s\S]*?</title>", RegexOptions.IgnoreCase)) DocumentTitleChanged?.Invoke(this, null);
            Completed(true, CoreWebView2WebErrorStatus.Unknown);
        }

        void Completed(bool success, CoreWebView2WebErrorStatus status) {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success, WebErrorStatus = status });
        }

        internal void OpenNewWindow(Uri uri) {
            var request = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri.AbsoluteUri };
            NewWindowRequested?.Invoke(this, request);
            // Where the real runtime would open a popup browser window.
            if (!request.Handled) new Form { Text = request.Uri }.Show();
        }

        internal void OpenDialog(CoreWebView2ScriptDialogKind kind, string message, string defaultText) {
            var dialog = new CoreWebView2ScriptDialogOpeningEventArgs { Kind = kind, Message = message, DefaultText = defaultText ?? "" };
            // The line shows what the page's script gets back; alert returns nothing.
            dialog.Deferral = new CoreWebView2Deferral(() => {
                if (kind == CoreWebView2ScriptDialogKind.Confirm) host.AddLine(dialog.Accepted ? "true" : "false");
                if (kind == CoreWebView2ScriptDialogKind.Prompt) host.AddLine(dialog.Accepted ? dialog.ResultText : "null");
            });
            // With default dialogs enabled, no dialog appears in this stub: the step runs at once
            // with nothing accepted, so confirm gives false and prompt gives null. The real
            // runtime shows its own dialog and waits for the user's answer.
            if (!Settings.AreDefaultScriptDialogsEnabled) ScriptDialogOpening?.Invoke(this, dialog);
            dialog.Deferral.Release();
        }

        internal void Download(Uri uri, string name) {
            var op = new CoreWebView2DownloadOperation();
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            var download = new CoreWebView2DownloadStartingEventArgs { DownloadOperation = op, ResultFilePath = Path.Combine(downloads, name) };
            string agent = Settings.UserAgent;
            download.Deferral = new CoreWebView2Deferral(() => {
                if (download.Cancel) return;
                string path = download.ResultFilePath;
                Task.Run(() => Save(uri, agent, path)).ContinueWith(saved => host.BeginInvoke((Action)(() => op.Finish(saved.Result))));
            });
            DownloadStarting?.Invoke(this, download);
            download.Deferral.Release();
        }

        static CoreWebView2DownloadInterruptReason Save(Uri uri, string agent, string path) {
            byte[] data;
            try {
                data = Fetch(uri, agent);
            } catch (Exception ex) {
                // A missing file or an HTTP error means the server has no such content.
                return StatusOf(ex) == CoreWebView2WebErrorStatus.Unknown
                    ? CoreWebView2DownloadInterruptReason.ServerBadContent : CoreWebView2DownloadInterruptReason.NetworkFailed;
            }
            try {
                File.WriteAllBytes(path, data);
                return CoreWebView2DownloadInterruptReason.None;
            } catch {
                return CoreWebView2DownloadInterruptReason.FileFailed;
            }
        }

        static byte[] Fetch(Uri uri, string agent) {
            string text = uri.OriginalString;
            if (uri.Scheme == "data") return Convert.FromBase64String(text.Substring(text.IndexOf(',') + 1));
            string[] map = (Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_HOSTS") ?? "").Split(new[] { '=' }, 2);
            if (map.Length == 2 && string.Equals(map[0], uri.Host, StringComparison.OrdinalIgnoreCase))
                return File.ReadAllBytes(Path.Combine(map[1], Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
            using (var client = new WebClient()) {
                client.Headers[HttpRequestHeader.UserAgent] = agent;
                return client.DownloadData(uri);
            }
        }

        static CoreWebView2WebErrorStatus StatusOf(Exception ex) {
            switch ((ex as WebException)?.Status) {
                case WebExceptionStatus.NameResolutionFailure: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case WebExceptionStatus.ConnectFailure:        return CoreWebView2WebErrorStatus.CannotConnect;
                case WebExceptionStatus.Timeout:               return CoreWebView2WebErrorStatus.Timeout;
                case WebExceptionStatus.RequestCanceled:       return CoreWebView2WebErrorStatus.ConnectionAborted;
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:           return CoreWebView2WebErrorStatus.ConnectionReset;
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure:  return CoreWebView2WebErrorStatus.CertificateIsInvalid;
                default:                                       return CoreWebView2WebErrorStatus.Unknown;
            }
        }
    }
}
