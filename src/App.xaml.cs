/*
 * Runs the WPF app as a single instance per user, and per test tag when the test profile is on. A
 * named mutex decides this: if another process already owns it, a message is shown and the app
 * shuts down; otherwise the main window opens, and the mutex is released on exit.
 */
using System.Windows;

namespace FendeVio;

public partial class App : Application
{
    Mutex? instanceMutex;
    public static bool IsTestProfile { get; private set; }
    public static string TestTag { get; private set; } = "";

    protected override void OnStartup(StartupEventArgs e)
    {
        IsTestProfile = e.Args.Contains("--test-profile");
        var requestedTag = e.Args.FirstOrDefault(a => a.StartsWith("--qa-profile="))?.Split('=', 2)[1] ?? "";
        // A tag is kept only with --test-profile and when it is 1 to 40 letters, digits,
        // underscores or hyphens; "--qa-profile=a=b" yields "a=b", which fails and leaves the tag
        // empty.
        if (IsTestProfile && System.Text.RegularExpressions.Regex.IsMatch(requestedTag, "^[A-Za-z0-9_-]{1,40}$")) TestTag = requestedTag;
        instanceMutex = new Mutex(true, @"Local\FendeVio-" + Environment.UserName + (IsTestProfile ? "-test" + TestTag : ""), out bool mine);
        if (!mine)
        {
            MessageBox.Show("FendeVio is already running. Open its existing window from the taskbar.",
                "FendeVio");
            Shutdown();
            return;
        }
        base.OnStartup(e);
        new MainWindow().Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        instanceMutex?.Dispose();
        base.OnExit(e);
    }
}
