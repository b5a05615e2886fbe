// Stand-in for the Microsoft.Web.WebView2 package (its WinForms control and core), whose browser
// needs the Windows-only Edge WebView2 runtime. It keeps the package's two namespaces and only the
// members that PanelWindow uses. It renders without a network: a page is its address shown as
// plain text. Nothing here raises ProcessFailed, NewWindowRequested, PermissionRequested or
// DownloadStarting; a real page would.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2Environment {
        public static string GetAvailableBrowserVersionString() { return "stand-in"; }
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) { return Task.FromResult(new CoreWebView2Environment()); }
    }

    public class CoreWebView2Settings {
        public string UserAgent { get; set; } = "Mozilla/5.0";
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; set; } public ulong NavigationId { get; set; } public bool Cancel { get; set; } }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public ulong NavigationId { get; set; } public bool IsSuccess { get; set; } public int HttpStatusCode { get; set; } }
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { public CoreWebView2ProcessFailedKind ProcessFailedKind { get; set; } }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; set; } public bool IsUserInitiated { get; set; } public bool Handled { get; set; } }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public class CoreWebView2DownloadOperation { public string Uri { get; set; } }
    public class CoreWebView2DownloadStartingEventArgs : EventArgs { public CoreWebView2DownloadOperation DownloadOperation { get; set; } public string ResultFilePath { get; set; } public bool Cancel { get; set; } public bool Handled { get; set; } }

    public class CoreWebView2 {
        private readonly Control view;
        private ulong lastNavigation;
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
#pragma warning disable 0067 // raised by a real page, or by a test through the delegate
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
#pragma warning restore 0067

        internal CoreWebView2(Control view) { this.view = view; }

        /// <summary>
        /// Raises NavigationStarting with a new id; unless it is cancelled, shows the address and then,
        /// posted to the UI thread, raises a successful NavigationCompleted for the same id.
        /// </summary>
        public void Navigate(string uri) {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri, NavigationId = ++lastNavigation };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            view.Text = uri;
            view.Invalidate();
            view.BeginInvoke((Action)delegate {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { NavigationId = starting.NavigationId, IsSuccess = true, HttpStatusCode = 200 });
            });
        }

        /// <summary>
        /// Answers the page probe: "true" when the shown page has text, else "false".
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript) { return Task.FromResult(view.Text.Trim().Length > 0 ? "true" : "false"); }
    }
}
