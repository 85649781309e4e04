/*
 * Restores the saved window bounds, moves the now-playing surface to match the user's player and
 * playlist layout choices, and sizes the scrolling workspace to fit its content.
 * InitializeWorkspaceLayout loads the preferences once. LayoutClick builds the menu that changes
 * them, and SetWorkspaceLayout saves and applies the choice through ApplyWorkspaceLayout, which
 * then calls ConfigureWorkspaceHeight. Size-change handlers also call ConfigureWorkspaceHeight.
 * WorkspaceMouseWheel lets an inner list take the wheel until it reaches its end, then scrolls the
 * outer workspace instead.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Path = System.IO.Path;

namespace FendeVio;

public partial class MainWindow : Window
{
    void RestoreWindowPlacement()
    {
        var screens = new List<WindowScreen>();
        // The callback hands each monitor handle to AddMonitorScreen, which fills the screens list
        // that Fit chooses from.
        EnumDisplayMonitors(nint.Zero, nint.Zero, (nint handle, nint _, ref NativeRect _, nint _) => AddMonitorScreen(screens, handle), nint.Zero);
        // When Fit gives back no saved-bounds-and-screen pair, the method returns and the window
        // keeps its default startup location.
        if (windowLayout.Fit(screens, (int)MinWidth, (int)MinHeight) is not (var saved, var screen)) return;
        // Converts the work area from device pixels to 96-per-inch units, so a minimum larger than
        // the screen is lowered; for example 1280 px at 144 dpi gives 853.3. The 48 floor keeps
        // the divisor above zero.
        MinWidth = Math.Min(MinWidth, screen.Work.Width * 96d / Math.Max(48, screen.Dpi));
        MinHeight = Math.Min(MinHeight, screen.Work.Height * 96d / Math.Max(48, screen.Dpi));
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Right and Bottom come from the saved width and height, all shifted by the screen
        // offsets; for example Left 100, Width 800 and OffsetX 0 give Right 900.
        var placement = new Placement
        {
            Length = Marshal.SizeOf<Placement>(),
            Show = 1,
            Normal = new()
            {
                Left = saved.Left - screen.OffsetX,
                Top = saved.Top - screen.OffsetY,
                Right = saved.Left + saved.Width - screen.OffsetX,
                Bottom = saved.Top + saved.Height - screen.OffsetY
            }
        };
        SetWindowPlacement(new System.Windows.Interop.WindowInteropHelper(this).Handle, ref placement);
        // Maximizing only after the placement call keeps the saved rectangle as the normal bounds.
        if (windowLayout.Maximized) { WindowState = WindowState.Maximized; lastVisibleWindowState = WindowState.Maximized; }
    }
    static MonitorData MonitorInfo(nint handle)
    {
        // Size must be filled in before GetMonitorInfo so the native call gets the structure's
        // length.
        var info = new MonitorData { Size = Marshal.SizeOf<MonitorData>(), Device = "" };
        GetMonitorInfo(handle, ref info);
        return info;
    }
    string WorkspaceLayoutPath => Path.Combine(dataFolder, "workspace-layout.json");
    /// <summary>
    /// The playlist sits on the left when chosen explicitly, or when it follows the skin and the
    /// skin layout is Editorial.
    /// </summary>
    bool QueueOnLeft => workspaceLayout.QueuePosition == "left" || (workspaceLayout.QueuePosition == "skin" && SkinLayout == "Editorial");
    void InitializeWorkspaceLayout()
    {
        workspaceLayout = WorkspaceLayoutPreferences.Load(WorkspaceLayoutPath);
        // Only width changes, and only in middle mode, rerun the responsive layout.
        PlayerMiddleHost.SizeChanged += (_, e) => { if (e.WidthChanged && workspaceLayout.PlayerPosition == "middle") ConfigureResponsiveLayout(); };
        // SelectionChanged also bubbles up from nested selectors. The OriginalSource check limits
        // reapplying to tab switches, which matter because middle placement depends on the Library
        // tab.
        Views.SelectionChanged += (_, e) => { if (ReferenceEquals(e.OriginalSource, Views)) ApplyWorkspaceLayout(); };
    }
    void ApplyWorkspaceLayout()
    {
        // The flag makes any nested call return at once while a pass is running. The finally block
        // clears it even if a step throws.
        if (applyingWorkspaceLayout || PlayerMiddleHost is null || authScreenActive) return;
        applyingWorkspaceLayout = true;
        try
        {
            // Middle placement applies only on the Library tab. On other tabs atTop still holds
            // for "middle", so the player falls back to the top row.
            bool middle = workspaceLayout.PlayerPosition == "middle" && ReferenceEquals(Views.SelectedItem, LibraryTab);
            bool atTop = workspaceLayout.PlayerPosition is "top" or "middle" || (workspaceLayout.PlayerPosition == "skin" && currentSkin.Id is "retro" or "stern" or "news" or "rap");
            Panel target = middle ? PlayerMiddleHost : PresentationGrid;
            // An element can have only one parent panel, so it is removed from the old one before
            // being added to the new one.
            if (NowPlayingSurface.Parent != target)
            {
                ((Panel)NowPlayingSurface.Parent).Children.Remove(NowPlayingSurface);
                target.Children.Add(NowPlayingSurface);
            }
            Grid.SetColumn(NowPlayingSurface, middle ? 0 : 1);
            // Player and toolbar swap rows: middle uses rows 0 and 1 of the host, top uses 1 and
            // 3, bottom uses 3 and 1.
            Grid.SetRow(NowPlayingSurface, middle ? 0 : atTop ? 1 : 3);
            Grid.SetRow(SavedPlaceToolbar, middle ? 1 : atTop ? 3 : 1);
            PlayerMiddleHost.Visibility = middle ? Visibility.Visible : Visibility.Collapsed;
            NowPlayingSurface.Margin = middle ? new(0, 8, 0, 8) :
                atTop ? new(0, 0, 0, 10) : new(0, 10, 0, 0);
            LayoutButton.ToolTip = $"Player: {workspaceLayout.PlayerPosition} · Playlist: {workspaceLayout.QueuePosition}";
            ConfigureWorkspaceHeight();
        }
        finally { applyingWorkspaceLayout = false; }
    }
    bool SetWorkspaceLayout(string player, string queue)
    {
        var layout = new WorkspaceLayoutPreferences(player, queue).Sanitize();
        // Saving comes first, so a failed write leaves the in-memory layout and the screen
        // unchanged.
        try { layout.Save(WorkspaceLayoutPath); workspaceLayout = layout; ApplyWorkspaceLayout(); UpdateUpNextLayout();
            Status.Text = $"Layout saved. Player: {layout.PlayerPosition} · Playlist: {layout.QueuePosition}"; return true; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { Status.Text = "Could not save the layout. Check folder permissions and retry."; return false; }
    }
    void LayoutClick(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = LayoutButton, Placement = PlacementMode.Bottom };
        menu.Items.Add(new MenuItem { Header = "PLAYER & SCRUBBER", IsEnabled = false });
        // Each item captures its own id and reads the playlist position at click time, so a change
        // on one axis keeps the other.
        foreach (var (id, label) in new[] { ("top", "Top — above the library"), ("middle", "Middle — above episode rows"), ("bottom", "Bottom — below the library"), ("skin", "Follow the skin") })
        {
            var item = new MenuItem { Header = label, IsCheckable = true, IsChecked = workspaceLayout.PlayerPosition == id };
            item.Click += (_, _) => SetWorkspaceLayout(id, workspaceLayout.QueuePosition);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var queue = new MenuItem { Header = "Playlist position" };
        foreach (var (id, label) in new[] { ("skin", "Follow the skin"), ("left", "Left"), ("right", "Right") })
        {
            var item = new MenuItem { Header = label, IsCheckable = true, IsChecked = workspaceLayout.QueuePosition == id };
            item.Click += (_, _) => SetWorkspaceLayout(workspaceLayout.PlayerPosition, id);
            queue.Items.Add(item);
        }
        menu.Items.Add(queue);
        menu.Items.Add(new Separator());
        var reset = new MenuItem { Header = "Reset layout — player on top" };
        reset.Click += (_, _) => SetWorkspaceLayout("top", "skin");
        menu.Items.Add(reset);
        // The menu is rebuilt on every click, so the check marks always reflect the current
        // preferences.
        LayoutButton.ContextMenu = menu;
        menu.IsOpen = true;
    }
    void InitializeWorkspaceScrolling()
    {
        SidebarTop.SizeChanged += (_, _) => ConfigureWorkspaceHeight(authScreenActive);
        SidebarFooter.SizeChanged += (_, _) => ConfigureWorkspaceHeight(authScreenActive);
        NowPlayingSurface.SizeChanged += (_, _) => ConfigureWorkspaceHeight(authScreenActive);
        LibraryActions.SizeChanged += (_, _) => ConfigureWorkspaceHeight(authScreenActive);
        CatalogHeading.SizeChanged += (_, _) => ConfigureWorkspaceHeight(authScreenActive);
        SkinHeader.SizeChanged += (_, _) => ConfigureWorkspaceHeight(authScreenActive);
        WorkspaceScroll.ScrollChanged += (_, e) =>
        {
            // Only viewport size changes trigger a recalculation, not ordinary scroll-offset
            // changes.
            if (e.ViewportHeightChange != 0 || e.ViewportWidthChange != 0)
                ConfigureWorkspaceHeight(authScreenActive);
        };
        Loaded += (_, _) => ConfigureWorkspaceHeight(authScreenActive);
    }
    void ConfigureWorkspaceHeight(bool signIn = false)
    {
        if (WorkspaceScroll is null || Views is null) return;
        // The sidebar body is at least the viewport height, or the top plus footer plus 90 when
        // that is taller.
        var sidebar = Math.Max(SidebarViewport.ViewportHeight,
            SidebarTop.DesiredSize.Height + SidebarFooter.DesiredSize.Height + 90);
        // NaN means the height is still automatic. The 1-unit tolerance skips resizes that would
        // change almost nothing.
        if (double.IsNaN(SidebarBody.Height) || Math.Abs(SidebarBody.Height - sidebar) > 1)
            SidebarBody.Height = sidebar;
        // The sign-in screen uses a fixed 400. Otherwise the sum plus 200 has a floor of 320; for
        // example, parts totalling 150 give 350.
        double contentHeight = signIn ? 400 : Math.Max(320,
            CatalogHeading.DesiredSize.Height + SearchFilters.DesiredSize.Height +
            LibraryActions.DesiredSize.Height + EpisodeColumnHead.DesiredSize.Height + 200);
        bool middlePlayer = ReferenceEquals(NowPlayingSurface.Parent, PlayerMiddleHost);
        // A middle player lives inside the library view, so its height counts toward that view's
        // minimum and not toward the stack above it.
        if (middlePlayer && !signIn) contentHeight += NowPlayingSurface.DesiredSize.Height;
        Views.MinHeight = contentHeight;
        // The grid is at least the viewport minus its own margins; a viewport of 900 with margins
        // of 20 and 20 gives 860.
        double required = Math.Max(signIn ? 400 :
            SkinHeader.DesiredSize.Height + SavedPlaceToolbar.DesiredSize.Height +
            (middlePlayer ? 0 : NowPlayingSurface.DesiredSize.Height) + contentHeight + 20,
            WorkspaceScroll.ViewportHeight - PresentationGrid.Margin.Top - PresentationGrid.Margin.Bottom);
        if (Math.Abs(PresentationGrid.Height - required) > 1 || double.IsNaN(PresentationGrid.Height))
            PresentationGrid.Height = required;
    }
    void WorkspaceMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (WorkspaceScroll.ScrollableHeight <= 0) return;
        // The walk moves up from the event source, using the visual parent for Visuals and the
        // logical parent for other elements such as text content.
        for (DependencyObject? current = e.OriginalSource as DependencyObject;
             current is not null && !ReferenceEquals(current, WorkspaceScroll);
             current = current is Visual
                     ? VisualTreeHelper.GetParent(current)
                     : LogicalTreeHelper.GetParent(current))
        {
            // Only the nearest ListBox ancestor decides the outcome. If the walk reaches the
            // workspace without finding one, the event is left unhandled.
            if (current is not ListBox list) continue;
            var viewer = FindScrollViewer(list);
            // If the list can still scroll in the wheel's direction, the method returns without
            // handling the event, so the list scrolls itself.
            if (viewer is not null && ((e.Delta < 0 && viewer.VerticalOffset < viewer.ScrollableHeight) ||
                                       (e.Delta > 0 && viewer.VerticalOffset > 0))) return;
            // A negative Delta means scrolling down, so the offset grows by 48. The step is fixed
            // whatever the Delta size.
            WorkspaceScroll.ScrollToVerticalOffset(WorkspaceScroll.VerticalOffset + (e.Delta < 0 ? 48 : -48));
            e.Handled = true;
            return;
        }
    }
}
