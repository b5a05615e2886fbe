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

    /// <summary>Shows the window, runs the script inside its message loop, then closes it.</summary>
    internal void Run(Func<Task> script) {
        Exception failure = null;
        Form.Shown += async (_, _) => {
            try { await script(); } catch (Exception error) { failure = error; }
            if (!Form.IsDisposed) Form.Close();
        };
        Application.Run(Form);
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

    /// <summary>Clicks a tray item; the message box it shows, if an answer is given, gets that answer.</summary>
    internal void Click(string title, DialogResult? answer = null) {
        if (answer == null) { Item(title).PerformClick(); return; }
        var timer = new Timer { Interval = 100 };
        timer.Tick += (_, _) => {
            foreach (Form box in Application.OpenForms.Cast<Form>().ToList()) {
                if (box == Form) continue;
                timer.Stop();
                Boxes.Add(box.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(box)).FirstOrDefault(text => text != null && text != box.Text) ?? box.Text);
                box.DialogResult = answer.Value;
            }
        };
        timer.Start();
        Item(title).PerformClick();
    }

    /// <summary>Raises one of the browser's events as a page would.</summary>
    internal TArgs Raise<TArgs>(string name, TArgs args) where TArgs : EventArgs {
        var core = Browser.CoreWebView2;
        ((EventHandler<TArgs>)typeof(CoreWebView2).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(core))(core, args);
        return args;
    }
}
