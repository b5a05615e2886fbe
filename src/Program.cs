using System;
using System.Windows.Forms;

internal static class Program {
    /// <summary>
    /// Starts the app window. The first argument, when given, is the workspace folder (the
    /// installation that holds desktop_control.py); without it the window's own default stands.
    /// </summary>
    [STAThread]
    private static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new PanelWindow(args.Length > 0 ? args[0] : null));
    }
}
