/*
 * Implements the main window's episode actions. These include the classic-console layout that
 * borrows the up-next list, the right-click episode menu, marking episodes listened, adding to
 * playlists and "play next", play/pause through the embedded web player or a cast session,
 * auto-advance when an episode ends, favorites, and switching library views. Most actions follow
 * the same order: change the shared listening state, persist it with WriteLibrary, clear renderKey
 * or queueRenderKey, then refresh the list. The NextAfterRemovedCurrent marker and the QueueReplay
 * lists link "play next" to auto-advance. An episode queued next is therefore played even if it
 * was already listened to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace FendeVio;

public partial class MainWindow : Window
{
    /// <summary>
    /// The console shows only when requested, when no auth screen is up, and when the window is at
    /// least 1280 wide or the drawer is open. Wide windows dock it in column 2 with a 628-wide
    /// column. Narrow windows overlay it in column 1, right-aligned, at Width-32 clamped to
    /// 360..628. For example, Width 900 gives 868 and is capped at 628, while Width 300 gives 268
    /// and is raised to 360.
    /// </summary>
    private void SetClassicPresentation(bool show)
    {
        bool retro = currentSkin.Id == "retro";
        bool wide = Width >= 1280;
        show = show && !authScreenActive && (wide || classicDrawerOpen);
        ClassicView.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        PresentationGrid.Visibility = Visibility.Visible;
        SceneArtwork.Skin = currentSkin;
        SceneArtwork.Opacity = currentSkinOptions.Artwork;
        SceneArtwork.Visibility = currentSkinOptions.Artwork > 0 ? Visibility.Visible : Visibility.Collapsed;
        ClassicDockColumn.Width = new GridLength(show && wide ? 628 : 0);
        Grid.SetColumn(ClassicView, wide ? 2 : 1);
        ClassicView.Width = wide ? double.NaN : Math.Min(628, Math.Max(360, Width - 32));
        ClassicView.HorizontalAlignment = wide ? HorizontalAlignment.Stretch : HorizontalAlignment.Right;
        ClassicView.Background = show && !wide ? new SolidColorBrush(Color.FromArgb(250, 16, 16, 18)) : Brushes.Transparent;
        ReturnClassic.Visibility = retro ? Visibility.Visible : Visibility.Collapsed;
        ReturnClassic.Content = show ? "Hide classic console" : "Classic console";
        // Moves UpNextList into the console only once, guarded by classicQueueAttached. Its
        // parent, slot index, style, template and the panel's visibility are saved first so the
        // else branch can put back exactly what was there.
        if (show && !classicQueueAttached)
        {
            classicPreviousQueueVisible = UpNextPanel.Visibility == Visibility.Visible;
            UpNextPanel.Visibility = Visibility.Collapsed;
            originalQueueParent = (Panel)UpNextList.Parent;
            originalQueueIndex = originalQueueParent.Children.IndexOf(UpNextList);
            originalQueueStyle = UpNextList.ItemContainerStyle;
            originalQueueTemplate = UpNextList.ItemTemplate;
            // The list is removed from its panel before becoming the host's child, because a WPF
            // element can have only one parent.
            originalQueueParent.Children.Remove(UpNextList);
            ClassicView.PlaylistHost.Child = UpNextList;
            UpNextList.ItemContainerStyle = (Style)ClassicView.Resources["ClassicRowStyle"];
            UpNextList.ItemTemplate = (DataTemplate)ClassicView.Resources["ClassicRow"];
            // A very large AlternationCount gives each row its own AlternationIndex instead of a
            // repeating cycle.
            UpNextList.AlternationCount = int.MaxValue;
            classicQueueAttached = true;
        }
        else if (!show && classicQueueAttached)
        {
            // The list is detached from the console host before it is reinserted at its recorded
            // index in the original panel.
            ClassicView.PlaylistHost.Child = null!;
            originalQueueParent!.Children.Insert(originalQueueIndex, UpNextList);
            UpNextList.ItemContainerStyle = originalQueueStyle!;
            UpNextList.ItemTemplate = originalQueueTemplate!;
            UpNextList.AlternationCount = 0; classicQueueAttached = false;
            UpNextPanel.Visibility = classicPreviousQueueVisible ? Visibility.Visible : Visibility.Collapsed;
        }
        UpdateUpNextLayout();
    }

    /// <summary>
    /// Prefers the URL currently loaded in the player and falls back to the saved PlayingEpisode
    /// when that is empty.
    /// </summary>
    private string PlayingQueueKey => currentEpisodeUrl.Length > 0 ? currentEpisodeUrl : listening.PlayingEpisode;

    private void EpisodeRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Maps the clicked element to its ListBoxItem and then to its Episode. A click outside any
        // row yields null and leaves the selection unchanged.
        rightClickedEpisode = (ItemsControl.ContainerFromElement(EpisodeList, e.OriginalSource as DependencyObject) as ListBoxItem)?.DataContext as Episode;
        if (rightClickedEpisode is not null) EpisodeList.SelectedItem = rightClickedEpisode;
    }

    /// <summary>
    /// Marking the event handled suppresses any default menu so the menu built here can be opened
    /// instead. A negative CursorLeft means the menu was opened from the keyboard, so the selected
    /// episode is used and the menu is centred rather than placed at the mouse.
    /// </summary>
    private void EpisodeContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        e.Handled = true;
        var episode = e.CursorLeft < 0 ? EpisodeList.SelectedItem as Episode : rightClickedEpisode;
        if (episode is null || !libraryReady) return;
        episodeMenu = CreateEpisodeMenu(episode);
        episodeMenu.PlacementTarget = EpisodeList;
        episodeMenu.Placement = e.CursorLeft < 0
            ? System.Windows.Controls.Primitives.PlacementMode.Center
            : System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        episodeMenu.IsOpen = true;
    }

    /// <summary>
    /// A fresh menu is built on each opening, so enabled states and check marks reflect the current
    /// library. Window resources are merged in so the menu uses the window's styles. Only Sirius
    /// URLs containing "/episode-" count as playable, and "Play next" is disabled for the episode
    /// already playing.
    /// </summary>
    private ContextMenu CreateEpisodeMenu(Episode episode)
    {
        var menu = new ContextMenu { Tag = episode.Url };
        menu.Resources.MergedDictionaries.Add(Resources);
        bool playableEpisode = IsSirius(episode.Url) && episode.Url.Contains("/episode-");
        var playNext = new MenuItem { Header = "Play next", IsEnabled = playableEpisode && episode.Url != PlayingQueueKey,
            ToolTip = playableEpisode ? "Queue immediately after the current episode without interrupting playback" : "Open this show to choose an episode" };
        playNext.Click += (_, _) => QueueEpisodeNext(episode);
        menu.Items.Add(playNext);
        var addTo = new MenuItem { Header = "Add to playlist", IsEnabled = CanAddToPlaylist(episode) };
        // Playlists are listed in case-insensitive culture order. Any playlist already holding
        // this episode's key is disabled and shown with a check mark. Each click handler captures
        // its own name, because a foreach variable is fresh on every iteration.
        foreach (string name in listening.Playlists.Keys.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase))
        {
            bool included = listening.Playlists[name].Contains(PlaylistKey(episode));
            var target = new MenuItem { Header = name, IsEnabled = !included,
                ToolTip = included ? "Already in this playlist" : "Add to " + name };
            if (included) target.Icon = new TextBlock { Text = "✓", Foreground = Brushes.LightSkyBlue };
            target.Click += (_, _) => AddEpisodeToPlaylist(episode, name);
            addTo.Items.Add(target);
        }
        menu.Items.Add(addTo);
        menu.Items.Add(new Separator());
        // The target state is fixed when the menu is built, so the click applies the opposite of
        // what the episode showed at that moment.
        bool markListened = !episode.HasListened;
        var readButton = new MenuItem { Header = markListened ? "Mark listened" : "Mark unplayed",
            IsEnabled = playableEpisode };
        readButton.Click += (_, _) => SetEpisodeListened(episode, markListened);
        menu.Items.Add(readButton);
        var favorites = FavoriteChoices(episode);
        if (favorites.Count > 0)
        {
            menu.Items.Add(new Separator());
            foreach (var card in favorites) menu.Items.Add(FavoriteMenuItem(card));
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(CategoryAssignMenu(episode));
        return menu;
    }

    /// <summary>
    /// Works on the stored copy returned by Remember and does nothing when that is null. Marking an
    /// episode unplayed also rewinds it to 0 and sets IgnoreSourceProgress.
    /// </summary>
    private void SetEpisodeListened(Episode episode, bool listened)
    {
        Episode? remembered = Remember(episode);
        if (remembered is null) return;
        remembered.Listened = listened;
        if (!listened) { remembered.Position = 0; remembered.IgnoreSourceProgress = true; }
        WriteLibrary();
        renderKey = "";
        RefreshEpisodeList();
    }

    private void AddEpisodeToPlaylist(Episode episode, string name)
    {
        Episode? remembered = Remember(episode);
        if (remembered is null || !listening.Playlists.TryGetValue(name, out var queue)) return;
        string key = PlaylistKey(remembered);
        if (!queue.Contains(key)) queue.Add(key);
        // If the current episode was removed from the playing playlist while it was last ("$end"),
        // the newly added key becomes the next thing to play. For example, playlist [A] with B
        // playing and removed, then adding C, sets the marker to C.
        if (name == listening.PlayingPlaylist && listening.NextAfterRemovedCurrent == "$end" && !queue.Contains(listening.PlayingEpisode))
            listening.NextAfterRemovedCurrent = key;
        WriteLibrary();
        renderKey = "";
        RefreshEpisodeList();
        LibraryStatus.Text = "Added to " + name;
    }

    private void QueueEpisodeNext(Episode episode)
    {
        // Returns early for non-episode URLs, for items Remember cannot store, and for the episode
        // that is already playing. The queue used is the playing playlist if it still exists,
        // otherwise UpNextName.
        if (!episode.Url.Contains("/episode-") || Remember(episode) is not { } remembered || remembered.Url == PlayingQueueKey) return;
        string queueName = listening.Playlists.ContainsKey(listening.PlayingPlaylist) ? listening.PlayingPlaylist : UpNextName;
        if (!listening.Playlists.TryGetValue(queueName, out var queue)) return;

        string current = PlayingQueueKey;
        int currentIndex = queue.IndexOf(current);
        // The insert position comes from three cases. With [A,B,C] and B current, the target is 2.
        // If the current episode was removed from the playing playlist, the target is the marker's
        // index, or the end when the marker is missing. Otherwise a known current episode is
        // inserted at the front and the new item goes to index 1; with no known current episode
        // the item goes to index 0.
        bool currentRemoved = currentIndex < 0 && queueName == listening.PlayingPlaylist && listening.NextAfterRemovedCurrent.Length > 0;
        int targetIndex;
        if (currentRemoved)
        {
            int marker = queue.IndexOf(listening.NextAfterRemovedCurrent);
            targetIndex = marker >= 0 ? marker : queue.Count;
        }
        else if (currentIndex >= 0) targetIndex = currentIndex + 1;
        else
        {
            if (listening.Episodes.TryGetValue(current, out var existing) && existing.Url.Contains("/episode-"))
            { queue.Insert(0, current); targetIndex = 1; listening.PlayingEpisode = current; }
            else targetIndex = 0;
        }
        // Binds playback to this queue only when something known is playing, so later auto-advance
        // walks the queue the item was placed in.
        if (current.Length > 0 && listening.Episodes.ContainsKey(current)) listening.PlayingPlaylist = queueName;
        // Recording the URL in QueueReplay lets OnEpisodeFinished pick it even when it is already
        // marked listened.
        if (!listening.QueueReplay.TryGetValue(queueName, out var replay)) listening.QueueReplay[queueName] = replay = [];
        replay.Add(remembered.Url);
        ReorderUpNext(queueName, remembered.Url, targetIndex);
        // Moves the removed-current marker onto the queued item so playback continues with it.
        if (currentRemoved) listening.NextAfterRemovedCurrent = remembered.Url;
        listening.UpNextPlaylist = queueName;
        // updatingUpNext is set only for the duration of the programmatic selection of the queue
        // name.
        updatingUpNext = true; UpNextPlaylist.SelectedItem = queueName; updatingUpNext = false;
        SetUpNextVisible(true); queueRenderKey = ""; RefreshUpNext();
        UpNextList.SelectedItem = UpNextList.Items.Cast<QueueRow>().FirstOrDefault(r => r.Key == remembered.Url);
        if (UpNextList.SelectedItem is not null) UpNextList.ScrollIntoView(UpNextList.SelectedItem);
        WriteLibrary();
        LibraryStatus.Text = "Playing next · " + remembered.Title;
    }

    /// <summary>
    /// The checks run in order: the web view must exist, no playback transition may be in progress,
    /// a lost cast is resumed if possible, and a connected cast is toggled remotely. Only after
    /// those does the local page get scripted.
    /// </summary>
    private async void PlayPauseClick(object sender, RoutedEventArgs e)
    {
        if (Player.CoreWebView2 is null) return;
        if (playbackTransitions.Busy) return;
        if (await ResumeLostCastAsync(false)) return;
        if (castBridge?.Connected is true) { await ToggleCastPlaybackAsync(); return; }
        try
        {
            // Runs a script through the DevTools Runtime.evaluate call with awaitPromise and
            // returnByValue, so the reply holds the script's final string. The script targets the
            // first media element that is playing, otherwise the first one with progress, and
            // toggles it.
            string state = await Player.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.evaluate",
                System.Text.Json.JsonSerializer.Serialize(new { expression = "(async()=>{ const m=[...document.querySelectorAll('audio,video')].find(m=>!m.paused)||[...document.querySelectorAll('audio,video')].find(m=>m.currentTime>0);if(!m)return 'Select an episode and press Play first.';try {if(m.paused){await m.play();return 'Playback resumed';}m.pause();return 'Playback paused';}catch{return 'Use Player & sign in to resume playback.';}})()", awaitPromise = true, includeCommandLineAPI = true, returnByValue = true }));
            using var document = System.Text.Json.JsonDocument.Parse(state);
            if (document.RootElement.TryGetProperty("result", out var response) &&
                response.TryGetProperty("value", out var value))
            {
                string message = value.GetString() ?? "";
                // When the page has no media but the saved playing episode parses as a cast
                // entity, the episode is reopened in its playlist instead of showing the hint.
                if (message == "Select an episode and press Play first." &&
                    listening.Episodes.GetValueOrDefault(listening.PlayingEpisode) is { } current &&
                    CastEntity.Parse(current.Url) is not null)
                {
                    OpenEpisode(current, listening.PlayingPlaylist);
                    return;
                }
                Status.Text = message;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        { Status.Text = "Player is not ready."; }
    }

    /// <summary>
    /// Ignored until the library is ready and while controls are being set from code, so loading
    /// settings does not write them back.
    /// </summary>
    private void AutoAdvanceChanged(object sender, RoutedEventArgs e)
    { if (!libraryReady || updatingControls) return; listening.AutoAdvance = AutoAdvance.IsChecked == true; WriteLibrary(); }

    private void OnEpisodeFinished(Episode episode)
    {
        // lastEndedEpisode drops repeated end notifications for the same URL. The episode is
        // marked listened and saved even when no advance follows.
        if (lastEndedEpisode == episode.Url) return;
        lastEndedEpisode = episode.Url; episode.Listened = true; WriteLibrary();
        string queueName = listening.PlayingPlaylist;
        if (episode.Url != listening.PlayingEpisode || !listening.AutoAdvance ||
            !listening.Playlists.TryGetValue(queueName, out var queue)) return;
        int index = queue.IndexOf(episode.Url);
        // If the finished episode is no longer in the queue, "$end" finishes the playlist.
        // Otherwise the index is set just before the marker so the search starts at the marker; a
        // missing marker gives -1 and the search starts at the top. For example, with [A,B,C] and
        // marker B, the index is 0 and the search begins at B.
        if (index < 0) { if (listening.NextAfterRemovedCurrent == "$end") { Status.Text = "Playlist complete · " + queueName; return; } int marker = queue.IndexOf(listening.NextAfterRemovedCurrent); index = marker >= 0 ? marker - 1 : -1; }
        // Takes the first later key that is in the library, can auto-play, and is either
        // unlistened or listed in this queue's QueueReplay.
        Episode? next = queue.Skip(index + 1)
            .Select(key => listening.Episodes.GetValueOrDefault(key))
            .FirstOrDefault(item => item is not null && CanAutoPlay(item) &&
                (!item.HasListened ||
                 (listening.QueueReplay.TryGetValue(queueName, out var replay) && replay.Contains(item.Url))));
        if (next is null) { Status.Text = "Playlist complete · " + queueName; return; }
        // The open is deferred through the dispatcher and skipped if any playback transition
        // changed the revision or a different episode started in the meantime.
        long revision = playbackTransitions.Revision;
        Dispatcher.BeginInvoke(() =>
        { if (revision == playbackTransitions.Revision && listening.PlayingEpisode == episode.Url) OpenEpisode(next, queueName); });
    }

    /// <summary>
    /// Host entries are keyed by FavoriteCatalog identity from title and URL, and everything else
    /// by canonical URL. Membership checks elsewhere depend on using this same key.
    /// </summary>
    private static string PlaylistKey(Episode e) =>
        e.Kind == "host" ? FavoriteCatalog.Identity("host", e.Title, e.Url) : Canonical(e.Url);
    private static bool CanAutoPlay(Episode e) => e.Kind != "host" && CastEntity.Parse(e.Url) is not null;
    private static bool CanAddToPlaylist(Episode e) => (e.Kind == "host" && !string.IsNullOrWhiteSpace(e.Title)) || FavoriteCatalog.IsPlayerUrl(e.Url);
    private static Episode FavoriteEpisode(FavoriteCard f) => new()
    {
        Kind = f.Kind, Title = f.Name, Url = f.Url, Image = f.Image,
        SourcePage = f.SourcePage, Section = "Favorite " + f.Kind
    };

    /// <summary>
    /// An item that is itself favoritable offers only itself. Otherwise a show URL is taken from
    /// RelatedShowUrl, then SourcePage, then a library show whose title matches Show
    /// case-insensitively. A channel comes from SourcePage, and one host card is made for each
    /// comma- or semicolon-separated name, trimmed with blanks dropped, so "A, B;" gives A and B.
    /// </summary>
    private List<FavoriteCard> FavoriteChoices(Episode e)
    {
        var cards = new List<FavoriteCard>();
        string ownKind = FavoriteCatalog.KindOf(e.Kind, e.Url);
        if (ownKind.Length > 0) cards.Add(new(ownKind, e.Title, e.Url, e.Image, e.SourcePage));
        if (ownKind == "")
        {
            string showUrl = FavoriteCatalog.KindOf("", e.RelatedShowUrl) == "show" ? e.RelatedShowUrl
                : FavoriteCatalog.KindOf("", e.SourcePage) == "show" ? e.SourcePage
                : listening.Episodes.Values.FirstOrDefault(s => FavoriteCatalog.KindOf(s.Kind, s.Url) == "show" &&
                    s.Title.Equals(e.Show, StringComparison.OrdinalIgnoreCase))?.Url ?? "";
            if (showUrl.Length > 0) cards.Add(new("show", e.Show.Length > 0 ? e.Show : "Show · " + e.Title, showUrl, e.Image, ""));
            if (FavoriteCatalog.KindOf("", e.SourcePage) == "channel")
                cards.Add(new("channel", e.Show.Length > 0 ? e.Show : e.Title, e.SourcePage, e.Image, ""));
            foreach (string host in e.Hosts.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                cards.Add(new("host", host, "", "", e.SourcePage));
        }
        return FavoriteCatalog.Normalize(cards);
    }

    /// <summary>
    /// Sets the row's favorite and queue flags and tooltips. One choice names that card, several
    /// offer a general hint, and none means the item must be opened first.
    /// </summary>
    private void UpdateRowActions(Episode e)
    {
        var choices = FavoriteChoices(e);
        e.FavoriteChecked = choices.Any(f => FavoriteCatalog.Contains(listening.Favorites, f));
        e.FavoriteHint = choices.Count == 1 ? (e.FavoriteChecked ? "Remove favorite " : "Favorite ") + choices[0].Kind + " · " + choices[0].Name
            : choices.Count > 1 ? "Favorite this show's host, show, or channel" : "Open this item to identify its show or host";
        e.CanFavorite = choices.Count > 0; e.CanQueue = CanAddToPlaylist(e);
        // A missing Up Next playlist is treated as empty, so rows show "Add to" rather than
        // failing.
        var target = listening.Playlists.GetValueOrDefault(UpNextName, []);
        e.QueueChecked = target.Contains(PlaylistKey(e));
        e.QueueHint = (e.QueueChecked ? "Remove from " : "Add to ") + UpNextName +
            (CastEntity.Parse(e.Url) is null ? " · saved shortcut; open to choose episodes" : "");
    }

    private void ToggleFavorite(FavoriteCard card)
    {
        bool favorited = FavoriteCatalog.Toggle(listening.Favorites, card);
        WriteLibrary(); renderKey = ""; RefreshEpisodeList();
        LibraryStatus.Text = (favorited ? "Favorited " : "Removed favorite ") + card.Kind + " · " + card.Name;
    }

    private void FavoriteRowClick(object sender, RoutedEventArgs e)
    {
        // Handling the click stops it bubbling to the list row. A single choice toggles at once,
        // while several open a menu anchored on the button.
        e.Handled = true;
        if (sender is not Button { Tag: Episode episode }) return;
        var choices = FavoriteChoices(episode);
        if (choices.Count == 1) ToggleFavorite(choices[0]);
        else if (choices.Count > 1)
        {
            var menu = new ContextMenu();
            menu.Resources.MergedDictionaries.Add(Resources);
            foreach (var card in choices) menu.Items.Add(FavoriteMenuItem(card));
            menu.PlacementTarget = (Button)sender; menu.IsOpen = true;
        }
    }

    private MenuItem FavoriteMenuItem(FavoriteCard card)
    {
        var item = new MenuItem { Header = card.Kind + " · " + card.Name, IsCheckable = true,
            IsChecked = FavoriteCatalog.Contains(listening.Favorites, card) };
        item.Click += (_, _) => ToggleFavorite(card);
        return item;
    }

    private void PlaylistRowClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is Button { Tag: Episode item }) TogglePlaylistItem(item);
    }

    /// <summary>
    /// Membership is checked by PlaylistKey, so the same key decides both adding and removing.
    /// </summary>
    private void TogglePlaylistItem(Episode item)
    {
        string key = PlaylistKey(item);
        if (listening.Playlists.GetValueOrDefault(UpNextName, []).Contains(key))
            RemoveQueueItem(UpNextName, key);
        else AddEpisodeToPlaylist(item, UpNextName);
    }

    private void LibraryViewChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested selectors, so only events raised by the category
        // tabs themselves are acted on.
        if (!libraryReady || !ReferenceEquals(e.OriginalSource, LibraryCategories)) return;
        if (LibraryCategories.SelectedItem is TabItem { Tag: string view }) SetLibraryView(view);
    }

    private void SetLibraryView(string view)
    {
        // Unknown view names fall back to "browse". Leaving browse bumps browseRequestRevision and
        // clears catalogLoadPending.
        libraryView = view is "search" or "show" or "host" or "channel" or "categories" or "allchannels" ? view : "browse";
        if (libraryView != "browse") { browseRequestRevision++; catalogLoadPending = false; }
        if (LibraryCategories is not null)
        {
            var target = LibraryCategories.Items.OfType<TabItem>().FirstOrDefault(t => t.Tag as string == libraryView);
            // The tab is reassigned only when it differs, so a call coming from the tab handler
            // does not select it again.
            if (target is not null && !ReferenceEquals(LibraryCategories.SelectedItem, target)) LibraryCategories.SelectedItem = target;
        }
        // Playlist and listening filters stay enabled only for the browse and search views.
        bool library = libraryView is not ("show" or "host" or "channel" or "categories" or "allchannels");
        PlaylistFilter.IsEnabled = ListeningFilter.IsEnabled = library;
        HostActions.Visibility = libraryView == "browse" && hostName.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        ConfigureResponsiveLayout();
        renderKey = "";
        RefreshEpisodeList();
        // The catalog load is started without being awaited, only for the category, all-channels
        // and channel views.
        if (libraryView is "categories" or "allchannels" or "channel") LoadCategoryCatalogAsync();
    }
}
