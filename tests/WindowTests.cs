/*
 * Covers the window in website mode, built on an empty folder with no desktop_control.py: its
 * start page, its tray items, and how it answers page events. Window.Raise fires browser events by
 * calling the event's handler list directly. Each test then checks the flags the window set on the
 * returned args, or the resulting page, status and loading state.
 */
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

public class WindowTests {
    private const string Login = "https://portal.example/login/";
    private const string Tunnel = "https://calm-river.trycloudflare.com/";

    [Fact]
    public void StartsInWebsiteModeWithThePortalLoginAndServiceItemsDisabled() {
        var window = new Window(Window.NewFolder());
        window.Run(async () => {
            await window.Shows(Login);
            Assert.Equal("Website client · connect to your running panel.", window.Status);
            // With no helper in the folder, the three service items start disabled while the tray
            // icon is visible.
            Assert.False(window.Item("Start on this PC").Enabled);
            Assert.False(window.Item("Stop local service").Enabled);
            Assert.False(window.Item("First-time setup").Enabled);
            Assert.True(window.Field<NotifyIcon>("tray").Visible);
        });
    }

    [Fact]
    public void PopUpsLoadInPlaceAndWebsiteAndReloadReopenTheLogin() {
        var window = new Window(Window.NewFolder());
        window.Run(async () => {
            await window.Shows(Login);
            // A user-initiated new-window request is marked handled, and its address loads in the
            // same browser.
            var page = window.Raise("NewWindowRequested", new CoreWebView2NewWindowRequestedEventArgs { Uri = Tunnel, IsUserInitiated = true });
            Assert.True(page.Handled);
            await window.Shows(Tunnel);
            await window.Click("Website");
            await window.Shows(Login);

            // A foreign address is cancelled, and the status line tells the user to use their own
            // browser.
            var blocked = window.Raise("NavigationStarting", new CoreWebView2NavigationStartingEventArgs { Uri = "https://evil.example/", NavigationId = 99 });
            Assert.True(blocked.Cancel);
            Assert.Equal("External page blocked — use your browser for external links.", window.Status);

            var before = window.Browser;
            // Reload replaces the browser control: the old one is disposed, a new one takes its
            // place, and the login loads again.
            await window.Click("Reload app window");
            Assert.True(before.IsDisposed);
            Assert.NotSame(before, window.Browser);
            await window.Shows(Login);
        });
    }

    [Fact]
    public void PageRulesCancelUnsafePagesPaymentsPermissionsAndDownloads() {
        var window = new Window(Window.NewFolder());
        window.Run(async () => {
            await window.Shows(Login);
            // A payment page is cancelled inside the window; the login stays and no loading panel
            // appears.
            var payment = window.Raise("NavigationStarting", new CoreWebView2NavigationStartingEventArgs { Uri = "https://checkout.stripe.com/c/pay", NavigationId = 99 });
            Assert.True(payment.Cancel);
            Assert.Equal(Login, window.Page);
            Assert.False(window.Loading);

            // Permission requests are denied even when they arrive marked Allow.
            var permission = window.Raise("PermissionRequested", new CoreWebView2PermissionRequestedEventArgs { State = CoreWebView2PermissionState.Allow });
            Assert.Equal(CoreWebView2PermissionState.Deny, permission.State);

            // Downloads are cancelled but left unhandled.
            var download = window.Raise("DownloadStarting", new CoreWebView2DownloadStartingEventArgs { DownloadOperation = new CoreWebView2DownloadOperation { Uri = "https://evil.example/x.exe" }, ResultFilePath = "x.exe" });
            Assert.True(download.Cancel);
            Assert.False(download.Handled);
        });
    }

    [Fact]
    public void ADeadBrowserShowsTheFailureScreenAndTryAgainRecovers() {
        var window = new Window(Window.NewFolder());
        window.Run(async () => {
            await window.Shows(Login);
            // A failed render process brings back the loading panel with the recovery title, and
            // the retry button loads the login again.
            window.Raise("ProcessFailed", new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = CoreWebView2ProcessFailedKind.RenderProcessExited });
            await Window.Until(() => window.Loading, "the failure screen");
            Assert.Equal("Let's get your workspace back.", window.LoadingTitle);
            window.Field<Button>("retryButton").PerformClick();
            await window.Shows(Login);
        });
    }

    [Fact]
    public void HelpShowsItsText() {
        var window = new Window(Window.NewFolder());
        window.Run(async () => {
            await window.Shows(Login);
            await window.Click("Help", DialogResult.OK);
            Assert.StartsWith("Right-click the Voxel Panel icon", Assert.Single(window.Boxes));
        });
    }

    [Fact]
    public void OpenRestoresTheWindowAndExitClosesItAndRemovesTheTrayIcon() {
        var window = new Window(Window.NewFolder());
        // The tray is taken before Run so that its Icon can still be checked after the form is
        // gone.
        var tray = window.Field<NotifyIcon>("tray");
        window.Run(async () => {
            await window.Shows(Login);
            window.Form.Hide();
            // Open makes the hidden form visible again; Exit then closes and disposes it and must
            // leave no tray icon behind.
            await window.Click("Open Voxel Panel");
            Assert.True(window.Form.Visible);
            await window.Click("Exit app window (service keeps running)");
            await Window.Until(() => window.Form.IsDisposed, "the window to close");
        });
        Assert.Null(tray.Icon);
    }
}
