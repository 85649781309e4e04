/*
 * Keeps the window's placement, maximized state, sidebar state and compact mode in window.json.
 * The file is read once at startup, and changes are written after a timer runs out or when the
 * window closes. Moves, resizes and state changes restart layoutSaveTimer, so a burst of changes
 * leads to a single save. Saving is blocked until Loaded sets windowLayoutReady, so the restore
 * and the first layout pass are not written back.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace FendeVio;

public partial class MainWindow
{
    private string WindowLayoutPath => Path.Combine(dataFolder, "window.json");

    private void InitializeWindowPresentation(bool enabled)
    {
        // Runs once at most. Later calls do nothing after the events are wired.
        if (!enabled || windowLayoutEnabled) return;
        windowLayoutEnabled = true;
        windowLayout = WindowLayoutSettings.Load(WindowLayoutPath);
        sidebarCollapsed = windowLayout.SidebarCollapsed;
        compact = windowLayout.Compact;
        CompactButton.Content = compact ? "Expand" : "Compact";

        SourceInitialized += (_, _) => RestoreWindowPlacement();
        Loaded += (_, _) => windowLayoutReady = true;
        LocationChanged += (_, _) => QueueWindowLayoutSave();
        SizeChanged += (_, _) => QueueWindowLayoutSave();
        StateChanged += (_, _) =>
        {
            // The last non-minimized state is remembered, so a window minimized from maximized is
            // saved as maximized.
            if (WindowState != WindowState.Minimized) lastVisibleWindowState = WindowState;
            QueueWindowLayoutSave();
        };
        layoutSaveTimer.Tick += (_, _) => { layoutSaveTimer.Stop(); SaveWindowLayout(); };
        // Closing stops any pending timed save and writes immediately.
        Closing += (_, _) => { layoutSaveTimer.Stop(); SaveWindowLayout(); };
    }

    private void SidebarToggleClick(object sender, RoutedEventArgs e)
    {
        if (authScreenActive) return;
        sidebarCollapsed = !sidebarCollapsed;
        ApplySidebarLayout();
        ConfigureSkinComposition();
        // Sidebar toggles are saved right away rather than through the timer.
        SaveWindowLayout();
    }

    private void ApplySidebarLayout()
    {
        if (SidebarToggle is null) return;
        Sidebar.Visibility = authScreenActive || sidebarCollapsed ? Visibility.Collapsed : Visibility.Visible;
        // Width is 0 on the auth screen and a 42-pixel rail when collapsed. Otherwise it is 180
        // below a 1040-pixel window width and 210 above it.
        var clampedWidth = authScreenActive ? 0 : sidebarCollapsed ? 42 : Width < 1040 ? 180 : 210;
        // The column is assigned only when the width changes, which avoids an extra layout pass.
        if (SidebarColumn.Width.Value != clampedWidth) SidebarColumn.Width = new(clampedWidth);
        SidebarToggle.Visibility = authScreenActive ? Visibility.Collapsed : Visibility.Visible;
        SidebarRail.Visibility = !authScreenActive && sidebarCollapsed ? Visibility.Visible : Visibility.Collapsed;
        SidebarToggle.Content = sidebarCollapsed ? "›" : "‹";
        var name = sidebarCollapsed ? "Show sidebar" : "Collapse sidebar";
        SidebarToggle.ToolTip = name + " (Ctrl+B)";
        System.Windows.Automation.AutomationProperties.SetName(SidebarToggle, name);
    }

    private void WindowPresentationKey(object sender, KeyEventArgs e)
    {
        // Ctrl must be the only modifier held, so Ctrl+Shift+B does not toggle the sidebar.
        if (e.Key == Key.B && Keyboard.Modifiers == ModifierKeys.Control && !authScreenActive)
        {
            e.Handled = true;
            SidebarToggleClick(sender, e);
        }
    }

    private void QueueWindowLayoutSave()
    {
        if (!windowLayoutReady || !IsVisible) return;
        // Stopping and restarting the timer resets its interval each time.
        layoutSaveTimer.Stop();
        layoutSaveTimer.Start();
    }

    private void SaveWindowLayout()
    {
        if (!windowLayoutEnabled || !windowLayoutReady) return;
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero) return;
        var placement = new Placement { Length = Marshal.SizeOf<Placement>() };
        if (!GetWindowPlacement(handle, ref placement)) return;
        var monitor = MonitorInfo(MonitorFromWindow(handle, 2));
        // The normal placement rectangle is stored by Windows in work-area coordinates. Adding the
        // gap between the work area and the monitor edge converts it to screen coordinates.
        // Example: a 48-pixel taskbar on the left turns Left 100 into 148.
        var rect = placement.Normal;
        var bounds = new WindowArea(
            rect.Left + monitor.Work.Left - monitor.Monitor.Left,
            rect.Top + monitor.Work.Top - monitor.Monitor.Top,
            rect.Right - rect.Left,
            rect.Bottom - rect.Top);
        if (!bounds.Valid) return;
        windowLayout = new WindowLayoutSettings
        {
            Bounds = bounds,
            Monitor = monitor.Device,
            WorkLeft = monitor.Work.Left,
            WorkTop = monitor.Work.Top,
            Dpi = (int)GetDpiForWindow(handle),
            Maximized = WindowState == WindowState.Maximized ||
                        (WindowState == WindowState.Minimized && lastVisibleWindowState == WindowState.Maximized),
            SidebarCollapsed = sidebarCollapsed,
            Compact = compact
        };
        // Only I/O and permission errors are reported in the status bar. Any other exception
        // propagates.
        try { windowLayout.Save(WindowLayoutPath); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { Status.Text = "Could not save window layout. Check folder permissions."; }
    }
}
