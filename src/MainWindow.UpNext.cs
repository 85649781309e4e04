/*
 * Manages the "up next" queue panel beside the episode library: how it is placed and shown, which
 * playlist it lists, and how its rows are reordered, removed, played or dropped in by drag and
 * drop. Each edit goes through ReorderUpNext or RemoveQueueItem, which change the list in
 * listening.Playlists, write the library and clear queueRenderKey and renderKey so the next
 * refresh rebuilds the rows. RefreshUpNext compares a JSON signature of the rows with the last one
 * it drew, so it leaves the list alone when nothing visible has changed. The draggingQueue flag
 * stops refreshes while a drag is running, and the drag code refreshes once the drag ends.
 * RefreshTrackIdentityAsync also fetches live track metadata and keeps it only if the request
 * still matches the live item.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace FendeVio;

public partial class MainWindow
{
    private async Task RefreshTrackIdentityAsync(string id, double timestamp)
    {
        // The status is "checking" before the await. It stays that way if the result is thrown
        // away below, because only a kept result or an exception changes it.
        trackBusy = true;
        trackRequestedId = id;
        trackTarget = timestamp;
        trackFetched = DateTimeOffset.UtcNow;
        trackMetadataStatus = "checking";
        try
        {
            var track = await ReadAlertFeedAsync<TrackIdentity?>("__airwaveNowTrack", JsonSerializer.Serialize(new { id, timestamp }));
            var current = nowMedia;
            // The await can finish after playback has moved on. The result is kept only if the
            // same live entity is still playing.
            if (current is null || !current.Live || current.EntityId != id) return;
            // Example: with LiveTimestamp 1000, a request for 1020 is kept and a request for 1040
            // (40 seconds apart) is dropped. With no LiveTimestamp, the current Unix time is used
            // instead.
            var expected = current.LiveTimestamp > 0 ? current.LiveTimestamp : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (Math.Abs(expected - timestamp) > 30) return;
            liveTrack = track;
            // A null track gives a null comparison, which is false, so it counts as "not supplied"
            // just like an empty title.
            trackMetadataStatus = track?.Title.Length > 0 ? "available" : "not supplied";
            RenderTrackIdentity(current);
        }
        catch (Exception exception)
        {
            // The status records only the exception type name. The exception is not thrown again.
            trackMetadataStatus = exception.GetType().Name;
        }
        finally
        {
            trackBusy = false;
        }
    }

    private string UpNextName =>
        (UpNextPlaylist.SelectedItem as string) ?? "Listen next";

    private void InitializeUpNext()
    {
        // The currently playing playlist is recorded first, so the first RefreshUpNext does not
        // treat it as a new playlist and jump to it.
        observedPlayingPlaylist = listening.PlayingPlaylist;
        UpNextPanel.Visibility = listening.UpNextOpen ? Visibility.Visible : Visibility.Collapsed;
        SizeChanged += (_, _) => UpdateUpNextLayout();
        RefreshUpNext();
        UpdateUpNextLayout();
    }

    private void UpdateUpNextLayout()
    {
        if (authScreenActive)
        {
            UpNextPanel.Visibility = Visibility.Collapsed;
            UpNextColumn.Width = new(0);
            return;
        }
        if (UpNextColumn is null || UpNextPanel is null)
            return;

        // Below 1230 pixels of window width, the queue floats over the library as an overlay
        // instead of taking its own column.
        var narrow = ActualWidth < 1230;
        if (lastQueueOverlay != narrow)
        {
            // Crossing the width threshold in either direction closes any overlay the user asked
            // for. The overlay therefore never appears on its own just because the window shrank.
            queueOverlayRequested = false;
            lastQueueOverlay = narrow;
        }
        // When the classic queue is attached, visibility is left to the classic view.
        if (!classicQueueAttached)
            UpNextPanel.Visibility = (narrow ? queueOverlayRequested : listening.UpNextOpen)
                ? Visibility.Visible : Visibility.Collapsed;
        var queueOnLeft = QueueOnLeft;
        // In narrow mode the column width is 0 because the panel floats. Otherwise it is 280, 260
        // or 300 pixels, depending on the skin layout.
        var width = UpNextPanel.Visibility == Visibility.Visible && !narrow
            ? (SkinLayout == "Lounge" ? 280 : SkinLayout == "Console" ? 260 : 300) : 0;
        LibraryColumn.Width = queueOnLeft ? new(width) : new(1, GridUnitType.Star);
        UpNextColumn.Width = queueOnLeft ? new(1, GridUnitType.Star) : new(width);
        Grid.SetColumn(Views, queueOnLeft ? 1 : 0);
        // In narrow mode the panel shares the column of Views so it can lie on top of it. In wide
        // mode it moves to the opposite column.
        Grid.SetColumn(UpNextPanel, narrow ? queueOnLeft ? 1 : 0 : queueOnLeft ? 0 : 1);
        // Example: an overlay over a 1000-pixel grid is capped at 300, and over a 200-pixel grid
        // it is raised to 220. NaN lets the panel stretch to its column in wide mode.
        UpNextPanel.Width = narrow ? Math.Min(300, Math.Max(220, PresentationGrid.ActualWidth - 20)) : double.NaN;
        UpNextPanel.HorizontalAlignment = narrow
            ? queueOnLeft ? HorizontalAlignment.Left : HorizontalAlignment.Right
            : HorizontalAlignment.Stretch;
        UpNextPanel.Margin = queueOnLeft
            ? new(0, 0, 12, 0) : new(12, 0, 0, 0);
        Panel.SetZIndex(UpNextPanel, 5);
        UpNextToggle.Tag = UpNextPanel.Visibility == Visibility.Visible ? "active" : null;
    }

    private void SetUpNextVisible(bool visible)
    {
        // The retro skin with an attached classic queue has no separate panel. Showing scrolls the
        // classic playlist into view, and hiding returns to the classic library.
        if (currentSkin.Id == "retro" && classicQueueAttached)
        {
            if (visible) ClassicView.PlaylistHost.BringIntoView();
            else OpenClassicLibrary();
            return;
        }
        UpNextPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // Both flags are set so the choice holds in narrow (overlay) and wide (persisted) modes.
        queueOverlayRequested = visible;
        listening.UpNextOpen = visible;
        UpdateUpNextLayout();
        if (libraryReady) WriteLibrary();
    }

    private void ToggleUpNextClick(object sender, RoutedEventArgs e) =>
        SetUpNextVisible(UpNextPanel.Visibility != Visibility.Visible);

    private void CloseUpNextClick(object sender, RoutedEventArgs e) =>
        SetUpNextVisible(false);

    private void RefreshUpNext()
    {
        // The list is not replaced during a drag. The drag's finally block calls this method once
        // the drag ends.
        if (!libraryReady || draggingQueue) return;
        // This flag tells UpNextPlaylistChanged to ignore the selection changes made below.
        updatingUpNext = true;
        var names = listening.Playlists.Keys.ToList();
        var desired = (UpNextPlaylist.SelectedItem as string) ?? listening.UpNextPlaylist;
        // When a different playlist starts playing, the panel follows it, but only if that
        // playlist still exists.
        if (observedPlayingPlaylist != listening.PlayingPlaylist)
        {
            observedPlayingPlaylist = listening.PlayingPlaylist;
            if (names.Contains(observedPlayingPlaylist)) desired = observedPlayingPlaylist;
        }
        // ItemsSource is replaced only when the names change, so rebuilding does not reset the
        // combo box selection each time.
        if (UpNextPlaylist.ItemsSource is not List<string> currentNames ||
            !currentNames.SequenceEqual(names)) UpNextPlaylist.ItemsSource = names;
        UpNextPlaylist.SelectedItem = names.Contains(desired) ? desired : "Listen next";
        listening.UpNextPlaylist = UpNextName;
        updatingUpNext = false;
        // Keys with no known episode are skipped. The playing episode's row is flagged.
        var rows = listening.Playlists.GetValueOrDefault(UpNextName, new()).Where(listening.Episodes.ContainsKey)
            .Select(key => new QueueRow(listening.Episodes[key], key == listening.PlayingEpisode)).ToList();
        var renderSignature = JsonSerializer.Serialize(new
        {
            name = UpNextName,
            rows = rows.Select(row => new { row.Key, row.Title, row.Details, row.State })
        });
        // The list is rebuilt only when the name or any shown row field changes. The selection
        // (matched by key) and the scroll offset are carried over.
        if (renderSignature != queueRenderKey)
        {
            queueRenderKey = renderSignature;
            var previous = (UpNextList.SelectedItem as QueueRow)?.Key;
            var scrollOffset = FindScrollViewer(UpNextList)?.VerticalOffset ?? 0;
            UpNextList.ItemsSource = rows;
            UpNextList.SelectedItem = rows.FirstOrDefault(row => row.Key == previous);
            // UpdateLayout creates the new containers first, so the scroll restore acts on the
            // rebuilt list.
            UpNextList.UpdateLayout();
            FindScrollViewer(UpNextList)?.ScrollToVerticalOffset(scrollOffset);
        }
        // Example: one row in the playing playlist reads "1 episode · Playing playlist", and three
        // rows elsewhere read "3 episodes".
        QueueSummary.Text = $"{rows.Count} {(rows.Count == 1 ? "episode" : "episodes")}" +
            (UpNextName == listening.PlayingPlaylist ? " · Playing playlist" : "");
        QueueEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpNextPlaylistChanged(object sender, SelectionChangedEventArgs e)
    {
        // Changes made by RefreshUpNext itself, or made before the library is ready, are ignored.
        if (!libraryReady || updatingUpNext) return;
        listening.UpNextPlaylist = UpNextName;
        // Clearing the signature forces the rows to be rebuilt for the newly chosen playlist.
        queueRenderKey = "";
        RefreshUpNext();
        WriteLibrary();
    }

    private void AddSelectedUpNextClick(object sender, RoutedEventArgs e)
    {
        var selected = SelectedEpisode();
        if (selected is null || Remember(selected) is not { } episode) return;
        var target = listening.Playlists[UpNextName];
        var key = PlaylistKey(episode);
        // An episode already queued keeps its place and is only selected. A new one is appended at
        // the end.
        if (!target.Contains(key)) ReorderUpNext(UpNextName, key, target.Count);
        UpNextList.SelectedItem = UpNextList.Items.Cast<QueueRow>().FirstOrDefault(row => row.Key == key);
        if (UpNextList.SelectedItem is { } added) UpNextList.ScrollIntoView(added);
    }

    /// <summary>
    /// insertionIndex counts positions in the list as it was before the move. Example: moving a in
    /// [a,b,c,d] to 3 removes a, shifts the index to 2 and gives [b,c,a,d].
    /// </summary>
    private void ReorderUpNext(string name, string key, int insertionIndex)
    {
        if (!listening.Playlists.TryGetValue(name, out var queue) || !listening.Episodes.ContainsKey(key))
            return;
        var old = queue.IndexOf(key);
        // The first clamp keeps the old-index adjustment in range. The second clamp keeps Insert
        // valid after the removal.
        insertionIndex = Math.Clamp(insertionIndex, 0, queue.Count);
        if (old >= 0)
        {
            queue.RemoveAt(old);
            if (old < insertionIndex) insertionIndex--;
        }
        queue.Insert(Math.Clamp(insertionIndex, 0, queue.Count), key);
        // If the playing episode was removed from its playlist and nothing was queued after it
        // ("$end"), the newly placed key becomes the next episode to play.
        if (name == listening.PlayingPlaylist && listening.NextAfterRemovedCurrent == "$end" &&
            !queue.Contains(listening.PlayingEpisode)) listening.NextAfterRemovedCurrent = key;
        WriteLibrary();
        queueRenderKey = "";
        renderKey = "";
        RefreshEpisodeList();
        UpNextList.SelectedItem = UpNextList.Items.Cast<QueueRow>().FirstOrDefault(row => row.Key == key);
    }

    private void RemoveQueueItem(string name, string key)
    {
        if (!listening.Playlists.TryGetValue(name, out var queue)) return;
        var index = queue.IndexOf(key);
        if (index < 0) return;
        // When the playing episode, or the episode marked to follow it, is removed from the
        // playing playlist, the following entry becomes the next one. Example: removing b from
        // [a,b,c] marks c, and removing c marks "$end".
        if (name == listening.PlayingPlaylist && (key == listening.PlayingEpisode || key == listening.NextAfterRemovedCurrent))
            listening.NextAfterRemovedCurrent = queue.Skip(index + 1).FirstOrDefault() ?? "$end";
        queue.RemoveAt(index);
        if (listening.QueueReplay.TryGetValue(name, out var tokens)) tokens.Remove(key);
        WriteLibrary();
        queueRenderKey = "";
        renderKey = "";
        RefreshEpisodeList();
        // The selection stays at the same position, clamped to the shorter list. Example: removing
        // index 2 of 3 selects index 1.
        if (UpNextList.Items.Count > 0) UpNextList.SelectedIndex = Math.Min(index, UpNextList.Items.Count - 1);
    }

    private void RemoveUpNextClick(object sender, RoutedEventArgs e)
    {
        // The event is marked handled so the click on the row's remove button goes no further than
        // this handler.
        e.Handled = true;
        if (((Button)sender).Tag is QueueRow row) RemoveQueueItem(UpNextName, row.Key);
    }

    private void MoveQueueSelection(int direction)
    {
        if (UpNextList.SelectedItem is not QueueRow row) return;
        var queue = listening.Playlists[UpNextName];
        var index = queue.IndexOf(row.Key);
        // The first item cannot move up and the last cannot move down.
        if (index + direction < 0 || index + direction >= queue.Count) return;
        // ReorderUpNext subtracts one after removing an item that comes before the target. Moving
        // down therefore passes index + 2. Example: in [a,b,c], moving b down passes 3 and gives
        // [a,c,b].
        ReorderUpNext(UpNextName, row.Key, index + (direction < 0 ? -1 : 2));
    }
    private void QueueMoveUpClick(object sender, RoutedEventArgs e) => MoveQueueSelection(-1);
    private void QueueMoveDownClick(object sender, RoutedEventArgs e) => MoveQueueSelection(1);

    private void QueuePlayClick(object sender, RoutedEventArgs e)
    {
        if (UpNextList.SelectedItem is QueueRow row) OpenEpisode(row.Episode, UpNextName, null, 0);
    }

    private void QueueDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!IsInteractive(e.OriginalSource as DependencyObject) && UpNextList.SelectedItem is QueueRow row)
            OpenEpisode(row.Episode, UpNextName, null, 0);
    }

    private void QueueKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // While Alt is held, WPF reports the key as Key.System and puts the real key in SystemKey.
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        if (key == System.Windows.Input.Key.Delete && UpNextList.SelectedItem is QueueRow selected)
        {
            RemoveQueueItem(UpNextName, selected.Key);
            e.Handled = true;
            return;
        }
        if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Alt &&
            (key == System.Windows.Input.Key.Up || key == System.Windows.Input.Key.Down))
        {
            MoveQueueSelection(key == System.Windows.Input.Key.Up ? -1 : 1);
            e.Handled = true;
            return;
        }
        if (key == System.Windows.Input.Key.Return)
        {
            QueuePlayClick(this, new());
            e.Handled = true;
        }
    }

    private static bool IsInteractive(DependencyObject? source)
    {
        // Content elements such as text runs are not Visuals, so the walk uses their logical
        // parent. Visuals use their visual parent. Anything else ends the walk.
        for (var item = source; item is not null;
            item = item is FrameworkContentElement content ? content.Parent :
                item is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(item) : null)
            if (item is System.Windows.Controls.Primitives.ButtonBase or
                System.Windows.Controls.Primitives.ScrollBar or System.Windows.Controls.Primitives.Thumb or
                TextBox) return true;
        return false;
    }

    private void QueueMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Cleared first, so a press on a control or on empty space cannot start a drag with the
        // previous row.
        queueDragRow = null;
        if (IsInteractive(e.OriginalSource as DependencyObject)) return;
        queueDragStart = e.GetPosition(UpNextList);
        queueDragRow = (ItemsControl.ContainerFromElement(UpNextList, e.OriginalSource as DependencyObject)
            as ListBoxItem)?.DataContext as QueueRow;
    }

    private void LibraryMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        libraryDragEpisode = null;
        if (IsInteractive(e.OriginalSource as DependencyObject)) return;
        libraryDragStart = e.GetPosition(EpisodeList);
        libraryDragEpisode = (ItemsControl.ContainerFromElement(EpisodeList, e.OriginalSource as DependencyObject)
            as ListBoxItem)?.DataContext as Episode;
    }

    /// <summary>
    /// Movement on either axis that reaches the system drag distance starts a drag.
    /// </summary>
    private static bool PassedDragThreshold(Point origin, Point current) =>
        Math.Abs(origin.X - current.X) >= SystemParameters.MinimumHorizontalDragDistance ||
            Math.Abs(origin.Y - current.Y) >= SystemParameters.MinimumVerticalDragDistance;

    private void QueueMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed || queueDragRow is null ||
            !PassedDragThreshold(queueDragStart, e.GetPosition(UpNextList))) return;
        var data = new QueueDragPayload(queueDragRow.Key, UpNextName);
        // Clearing the row means one press starts at most one drag. DoDragDrop blocks until the
        // drop or cancel.
        queueDragRow = null;
        draggingQueue = true;
        try { DragDrop.DoDragDrop(UpNextList,
            new DataObject(typeof(QueueDragPayload), data), DragDropEffects.Move); }
        finally { draggingQueue = false; ClearDropCue(); RefreshUpNext(); }
    }

    private void LibraryMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed || libraryDragEpisode is null ||
            !PassedDragThreshold(libraryDragStart, e.GetPosition(EpisodeList))) return;
        var episode = Remember(libraryDragEpisode);
        libraryDragEpisode = null;
        if (episode is null) return;
        draggingQueue = true;
        try { DragDrop.DoDragDrop(EpisodeList,
            new DataObject(typeof(QueueDragPayload), new QueueDragPayload(PlaylistKey(episode), "")),
            DragDropEffects.Copy); }
        finally { draggingQueue = false; ClearDropCue(); RefreshUpNext(); }
    }

    private void ClearDropCue()
    {
        if (dropCue is not null) dropCue.Tag = null;
        dropCue = null;
    }

    private int QueueDropIndex(DragEventArgs e)
    {
        if (ItemsControl.ContainerFromElement(UpNextList, e.OriginalSource as DependencyObject)
            is ListBoxItem item)
        {
            var index = UpNextList.ItemContainerGenerator.IndexFromContainer(item);
            // Example: on a 40-pixel row, a pointer at Y 25 is in the lower half, so the drop goes
            // after the row at index + 1. The row is also tagged so it shows the drop cue.
            var after = e.GetPosition(item).Y > item.ActualHeight / 2;
            dropCue = item;
            item.Tag = after ? "drop-after" : "drop-before";
            return index + (after ? 1 : 0);
        }
        // A drop outside any row goes to the end of the list.
        return UpNextList.Items.Count;
    }

    private void QueueDragOver(object sender, DragEventArgs e)
    {
        // The previous cue is cleared on every move, so at most one row is marked.
        ClearDropCue();
        e.Effects = DragDropEffects.None;
        e.Handled = true;
        if (e.Data.GetData(typeof(QueueDragPayload)) is not QueueDragPayload data ||
            !listening.Episodes.ContainsKey(data.Key)) return;
        e.Effects = data.Playlist == UpNextName ? DragDropEffects.Move : DragDropEffects.Copy;
        QueueDropIndex(e);
        var pointer = e.GetPosition(UpNextList).Y;
        // Holding the pointer within 24 pixels of the top or bottom edge scrolls the list one line
        // for each drag-over event.
        if (pointer < 24) FindScrollViewer(UpNextList)?.LineUp();
        else if (pointer > UpNextList.ActualHeight - 24) FindScrollViewer(UpNextList)?.LineDown();
    }

    private void QueueDragLeave(object sender, DragEventArgs e) => ClearDropCue();

    private void QueueDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (e.Data.GetData(typeof(QueueDragPayload)) is QueueDragPayload data)
        {
            var index = QueueDropIndex(e);
            // The flag is cleared before the reorder, so any RefreshUpNext reached from it is not
            // skipped by the drag guard.
            draggingQueue = false;
            ReorderUpNext(UpNextName, data.Key, index);
            e.Effects = data.Playlist == UpNextName ? DragDropEffects.Move :
                DragDropEffects.Copy;
        }
        ClearDropCue();
    }
}
