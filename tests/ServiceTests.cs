/*
 * Runs the window against a copied workspace whose helper scripts really run. ReplyTests instead
 * run it against a controller delegate that returns set reply dictionaries for each command. The
 * first class follows user flows through the tray menu: Start needs an owner file, setup moves on
 * to the tunnel once the owner exists, an installed-app marker starts the service stage at launch,
 * and the update and Test Lab items launch their scripts. The second checks how reply fields drive
 * the window: reconnect attempts, failed polls, rejected addresses, refusals, a click during a
 * poll, and a controller that throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class ServiceTests {
    private const string Login = "https://portal.example/login/";
    private const string SetupPage = "http://127.0.0.1:8000/setup#";

    /// <summary>
    /// An address counts as reached only once it shows and the loading panel is hidden, so later
    /// status reads see the settled window.
    /// </summary>
    private static bool OnTunnel(Window window) { return window.Page.EndsWith(".trycloudflare.com/") && !window.Loading; }
    private static bool OnSetup(Window window) { return window.Page.StartsWith(SetupPage) && !window.Loading; }

    [Fact]
    public void StartNeedsAnOwnerThenReachesTheTunnelAndStopReturnsToTheLogin() {
        var workspace = Window.Workspace();
        var window = new Window(workspace);
        window.Run(async () => {
            await window.Shows(Login);
            await window.Click("Start on this PC", DialogResult.OK);
            // With no owner.json in the workspace, Start shows one message box instead of
            // connecting.
            await Window.Until(() => window.Boxes.Count == 1, "a message");
            Assert.Equal("No owner account is saved yet. Use First-time setup to create one.", window.Boxes[0]);

            // An empty JSON object is enough for the next Start to reach the tunnel.
            File.WriteAllText(Path.Combine(workspace, "owner.json"), "{}");
            await window.Click("Start on this PC");
            await Window.Until(() => OnTunnel(window), "the tunnel address");
            Assert.Equal("Local service connected · keep this PC on", window.Status);

            // Stop is answered with Yes, after which the window returns to the login in website
            // mode.
            await window.Click("Stop local service", DialogResult.Yes);
            await window.Shows(Login);
            Assert.Equal("Website mode · this installation's local service is stopped", window.Status);
        });
    }

    [Fact]
    public void FirstTimeSetupOpensTheSetupPageThenTheTunnelOnceTheOwnerExists() {
        var workspace = Window.Workspace();
        var window = new Window(workspace);
        window.Run(async () => {
            await window.Shows(Login);
            await window.Click("First-time setup", DialogResult.OK);
            await Window.Until(() => OnSetup(window), "the setup address");
            Assert.True(Rules.SafeSetup(window.Page));
            Assert.Equal("Private setup · create your owner; connection starts automatically", window.Status);

            // During setup the Website item does not leave the setup page; it shows a box that
            // starts with "Finish creating your owner".
            await window.Click("Website", DialogResult.OK);
            Assert.StartsWith("Finish creating your owner", Assert.Single(window.Boxes));
            Assert.StartsWith(SetupPage, window.Page);

            File.WriteAllText(Path.Combine(workspace, "owner.json"), "{}");
            // The new owner file is picked up without a click; the longer 20-second wait covers
            // the switch from setup to the tunnel.
            await Window.Until(() => OnTunnel(window), "the tunnel address", 20);
        });
    }

    [Fact]
    public void AnInstalledAppSendsAutoAtStart() {
        var workspace = Window.Workspace();
        File.WriteAllText(Path.Combine(workspace, "installed-app.json"), "{}");
        var window = new Window(workspace);
        window.Run(async () => {
            // Read before any await, so this is the launch title that the installed-app marker
            // sets: the service stage, not the browser stage.
            Assert.Equal("Starting your local workspace…", window.LoadingTitle);
            await Window.Until(() => OnSetup(window), "the setup address");
        });
    }

    [Fact]
    public void UpdateAndTestLabStartTheirHelpers() {
        var workspace = Window.Workspace();
        var log = Path.Combine(workspace, "helpers.log");
        var patch = Path.Combine(workspace, "apply_app_patch.py");
        // With the patch script moved aside, the update item answers with a message; the script is
        // moved back before the second click.
        File.Move(patch, patch + ".away");
        var window = new Window(workspace);
        window.Run(async () => {
            await window.Shows(Login);
            await window.Click("Install signed small update", DialogResult.OK);
            Assert.Equal("Install the current complete app once to enable small updates.", Assert.Single(window.Boxes));

            File.Move(patch + ".away", patch);
            await window.Click("Install signed small update", DialogResult.Yes);
            Assert.Equal("Checking signed small update. See Workspace guide > App updates for its result.", window.Status);
            // helpers.log is read for the command lines the scripts were started with; here that
            // is the patch script with --online.
            await Window.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("apply_app_patch.py --online"), "the updater");

            await window.Click("Set up Test Lab");
            await Window.Until(() => File.ReadAllText(log).Contains("sandbox/guided_lab.py"), "the Test Lab helper");
        });
    }
}

/// <summary>The rules of Apply that the stand-in helper never reaches, through the constructor's controller.</summary>
public class ReplyTests {
    /// <summary>
    /// Makes a folder with an empty desktop_control.py and, if asked, the installed-app marker;
    /// replies then come only from the controller given to Window.
    /// </summary>
    private static string Source(bool installed = false) {
        var folder = Window.NewFolder();
        File.WriteAllText(Path.Combine(folder, "desktop_control.py"), "");
        if (installed) File.WriteAllText(Path.Combine(folder, "installed-app.json"), "{}");
        return folder;
    }

    /// <summary>
    /// The "status" command gets one dictionary and every other command gets the second; both are
    /// live objects, so editing them changes later replies.
    /// </summary>
    private static Func<string, Task<Dictionary<string, object>>> Replies(Dictionary<string, object> status, Dictionary<string, object> other) {
        return command => Task.FromResult(command == "status" ? status : other);
    }

    [Fact]
    public void TheStatusLineFollowsReconnectingAttemptsAndFailedPolls() {
        var status = new Dictionary<string, object> { ["ok"] = true, ["status"] = "starting", ["reconnecting"] = true, ["attempt"] = 3 };
        var window = new Window(Source(), Replies(status, null));
        window.Run(async () => {
            await Window.Until(() => window.Status == "Recovering connection · attempt 3 · keep this PC on", "the attempt line");
            // Removing "ok" makes the next poll fail, and the status line drops to website mode
            // with the service unavailable.
            status.Remove("ok");
            await Window.Until(() => window.Status == "Website mode · local service unavailable", "the failed poll");
        });
    }

    [Fact]
    public void UnsafeAddressesAndRefusedRepliesShowTheirMessage() {
        var reply = new Dictionary<string, object> { ["ok"] = true, ["status"] = "ready", ["url"] = "https://evil.example/" };
        var window = new Window(Source(), Replies(new Dictionary<string, object> { ["ok"] = true, ["status"] = "stopped" }, reply));
        window.Run(async () => {
            await window.Shows("https://portal.example/login/");
            await window.Click("Start on this PC", DialogResult.OK);
            await Window.Until(() => window.Boxes.Count == 1, "the rejected address");
            Assert.Equal("Unexpected dashboard address was rejected.", window.Boxes[0]);
            // The same dictionary now answers with a setup address whose token is too short for
            // SafeSetup, so it is refused the same way and the login stays.
            reply["status"] = "setup"; reply["url"] = "http://127.0.0.1:8000/setup#short";
            await window.Click("First-time setup", DialogResult.OK);
            await Window.Until(() => window.Boxes.Count == 2, "the rejected setup address");
            Assert.Equal("Unexpected dashboard address was rejected.", window.Boxes[1]);
            Assert.Equal("https://portal.example/login/", window.Page);

            // A refusal shows the reply's message; the index is 0 again because each answered
            // Click clears Boxes.
            reply["ok"] = false; reply["message"] = "The helper said no.";
            await window.Click("Start on this PC", DialogResult.OK);
            await Window.Until(() => window.Boxes.Count == 1, "the refusal");
            Assert.Equal("The helper said no.", window.Boxes[0]);
        });
    }

    [Fact]
    public void StartChosenDuringAPollIsSentOnceThePollAnswers() {
        var stopped = new Dictionary<string, object> { ["ok"] = true, ["status"] = "stopped" };
        var sent = new List<string>();
        TaskCompletionSource<Dictionary<string, object>> poll = null;
        // The lambda reads poll when it is called, so status requests get the plain stopped reply
        // until poll is set, and then wait until the test completes it.
        var window = new Window(Source(), command => { sent.Add(command); return command == "status" && poll != null ? poll.Task : Task.FromResult(stopped); });
        window.Run(async () => {
            await window.Shows("https://portal.example/login/");
            poll = new TaskCompletionSource<Dictionary<string, object>>();
            // The private busy field shows when a poll is in flight.
            await Window.Until(() => window.Field<bool>("busy"), "a poll");
            // PerformClick is used directly because Click would wait for busy to clear; the start
            // request must still go out after the poll answers.
            window.Item("Start on this PC").PerformClick();
            poll.SetResult(stopped);
            await Window.Until(() => sent.Contains("start"), "the start request");
        });
    }

    [Fact]
    public void AHelperErrorBeforeThePageShowsTheFailureScreen() {
        // Every command throws; with the installed-app marker this happens before any page, and
        // the failure screen appears on the loading panel.
        var window = new Window(Source(true), command => throw new InvalidOperationException("broken"));
        window.Run(async () => {
            await Window.Until(() => window.LoadingTitle == "Let's get your workspace back.", "the failure screen");
            Assert.True(window.Loading);
        });
    }
}
