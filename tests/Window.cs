using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives a PanelWindow as a user would: it runs the window's message loop, clicks its tray menu
/// items and answers its message boxes.
/// </summary>
internal sealed class Window {
    internal readonly PanelWindow Form;
    internal readonly List<string> Boxes = new List<string>();

    internal Window(string workspace, Func<string, Task<Dictionary<string, object>>> controller = null) {
        Form = new PanelWindow(workspace, Path.Combine(workspace, "profile"), controller);
    }

    internal static string NewFolder() {
        var folder = Path.Combine(Path.GetTempPath(), "panel-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>A copy of the stand-in workspace (stubs/workspace), so that no state lands in the repo.</summary>
    internal static string Workspace() {
        var source = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(source, "stubs", "workspace"))) source = Path.GetDirectoryName(source.TrimEnd('/'));
        source = Path.Combine(source, "stubs", "workspace");
        var folder = NewFolder();
        foreach (var file in new[] { "desktop_control.py", "apply_app_patch.py", "runtime/python.exe", "sandbox/guided_lab.py" }) {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file)));
            File.Copy(Path.Combine(source, file), Path.Combine(folder, file));
        }
        return folder;
    }

    /// <summary>Shows the window, runs the script inside its message loop, then closes it.</summary>
    internal void Run(Func<Task> script) {
        Exception failure = null;
        Form.Shown += async (_, _) => {
            try { await script(); } catch (Exception error) { failure = error; }
            if (!Form.IsDisposed) Form.Close();
        };
        Application.Run(Form);
        boxes?.Dispose();
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    internal static async Task Until(Func<bool> condition, string what, int seconds = 15) {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(50))
            if (DateTime.UtcNow > end) throw new TimeoutException("Waited in vain for " + what);
    }

    internal T Field<T>(string name) { return (T)typeof(PanelWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form); }
    internal WebView2 Browser => Field<WebView2>("browser");
    internal string Page => Browser.Text;
    internal string Status => Field<ToolStripMenuItem>("status").Text;
    internal bool Loading => Field<Panel>("loading").Visible;
    internal string LoadingTitle => Field<Label>("loadingTitle").Text;
    internal Task Shows(string page) => Until(() => Page == page && !Loading, page);

    internal ToolStripMenuItem Item(string title) {
        return Field<NotifyIcon>("tray").ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(item => item.Text == title);
    }

    /// <summary>
    /// Clicks a tray item once no helper request is running, as a user would retry a click that was
    /// ignored. If an answer is given, every message box shown from then on gets it, and Boxes holds
    /// the texts of those shown since this click.
    /// </summary>
    internal async Task Click(string title, DialogResult? answer = null) {
        await Until(() => !Field<bool>("busy"), "the helper to answer");
        if (answer != null) {
            Boxes.Clear();
            this.answer = answer.Value;
            if (boxes == null) { boxes = new Timer { Interval = 100 }; boxes.Tick += (_, _) => Answer(); boxes.Start(); }
        }
        Item(title).PerformClick();
    }

    private DialogResult answer;
    private Timer boxes;

    private void Answer() {
        foreach (Form box in Application.OpenForms.Cast<Form>().ToList()) {
            if (box == Form || !box.Visible) continue;
            Boxes.Add(box.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(box)).FirstOrDefault(text => text != null && text != box.Text) ?? box.Text);
            box.DialogResult = answer;
        }
    }

    /// <summary>Raises one of the browser's events as a page would.</summary>
    internal TArgs Raise<TArgs>(string name, TArgs args) where TArgs : EventArgs {
        var core = Browser.CoreWebView2;
        ((EventHandler<TArgs>)typeof(CoreWebView2).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(core))(core, args);
        return args;
    }
}
