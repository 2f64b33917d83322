/*
 * STAND-IN for the WebView2 WinForms control (see Core.cs). It shows a document plainly: text as
 * labels, each <a> and <button> as a Button, each <input> and <textarea> as a TextBox. Links
 * navigate, open a new window (target="_blank") or download (download attribute); a button runs
 * an onclick of location.href='…', alert('…'), confirm('…') or prompt('…','…').
 */
using System;
using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        readonly FlowLayoutPanel page = new FlowLayoutPanel {
            Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false
        };
        // Focusing the control hands focus back to the page element that last had it, as a browser does.
        Control focused;

        public WebView2() { Controls.Add(page); }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor { get { return page.BackColor; } set { page.BackColor = value; } }

        /// <summary>
        /// The environment argument is ignored and the task is already complete. The real control
        /// binds the CoreWebView2 to that environment and finishes asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        protected override void OnGotFocus(EventArgs e) {
            base.OnGotFocus(e);
            focused?.Focus();
        }

        internal void Render(string html, Uri at) {
            page.Controls.Clear();
            focused = null;
            string body = Regex.Replace(html, @"<(head|title|style|script)\b[\s\S]*?</\1\s*>", "", RegexOptions.IgnoreCase);
            foreach (Match m in Regex.Matches(body, @"<(a|button|textarea)\b([^>]*)>([\s\S]*?)</\1\s*>|<(input)\b([^>]*)>|<[^>]*>|[^<]+", RegexOptions.IgnoreCase)) {
                string tag = (m.Groups[1].Value + m.Groups[4].Value).ToLowerInvariant();
                string attributes = m.Groups[2].Value + m.Groups[5].Value, text = Plain(m.Groups[3].Value);
                if (tag == "a") {
                    Add(new Button { Text = text, AutoSize = true }, (s, e) => Follow(at, attributes));
                } else if (tag == "button") {
                    Add(new Button { Text = text, AutoSize = true }, (s, e) => Run(at, Attribute(attributes, "onclick")));
                } else if (tag == "input" || tag == "textarea") {
                    Add(new TextBox { Text = tag == "input" ? Attribute(attributes, "value") : text, Multiline = tag == "textarea", Width = 320 }, null);
                } else if (!m.Value.StartsWith("<") && (text = Plain(m.Value)) != "") {
                    AddLine(text);
                }
            }
        }

        internal void AddLine(string text) {
            Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(Math.Max(200, Width - 40), 0) }, null);
        }

        void Add(Control element, EventHandler click) {
            if (click != null) element.Click += click;
            element.Enter += (s, e) => focused = element;
            // Keys typed into a page element are raised as the control's own KeyDown. In the real
            // control, page keys reach the host only through accelerator-key events.
            element.KeyDown += (s, e) => OnKeyDown(e);       // keys pressed in the page reach the control
            page.Controls.Add(element);
        }

        void Follow(Uri at, string attributes) {
            var target = new Uri(at, Attribute(attributes, "href") ?? "");
            string download = Attribute(attributes, "download");
            if (download != null) {
                CoreWebView2.Download(target, download != "" ? download : System.IO.Path.GetFileName(target.AbsolutePath));
            } else if (Attribute(attributes, "target") == "_blank") {
                CoreWebView2.OpenNewWindow(target);
            } else {
                CoreWebView2.Navigate(target.AbsoluteUri);
            }
        }

        void Run(Uri at, string script) {
            Match m = Regex.Match(script ?? "", @"^\s*(location\.href\s*=|alert|confirm|prompt)\s*\(?\s*'([^']*)'(?:\s*,\s*'([^']*)')?");
            if (!m.Success) return;
            if (m.Groups[1].Value.StartsWith("location")) {
                CoreWebView2.Navigate(new Uri(at, m.Groups[2].Value).AbsoluteUri);
            } else {
                var kind = (CoreWebView2ScriptDialogKind)Enum.Parse(typeof(CoreWebView2ScriptDialogKind), m.Groups[1].Value, true);
                CoreWebView2.OpenDialog(kind, m.Groups[2].Value, m.Groups[3].Value);
            }
        }

        static string Attribute(string attributes, string name) {
            Match m = Regex.Match(attributes, @"(?<![\w-])" + name + @"(?:\s*=\s*(?:""([^""]*)""|'([^']*)'))?", RegexOptions.IgnoreCase);
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value + m.Groups[2].Value) : null;
        }

        static string Plain(string html) {
            return Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", "")), @"\s+", " ").Trim();
        }
    }
}
