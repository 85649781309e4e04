/*
 * Builds the library's episode list, copies playback snapshots into stored episode progress, and
 * handles the list's buttons for saving, marking, playlists and opening. The UI handlers change
 * `listening` state, call WriteLibrary to persist it, then call RefreshEpisodeList. That method
 * composes rows from the current view, category, search text, listening filter and sort. It then
 * compares a serialized key with renderKey so the WPF item tree is rebuilt only when something
 * visible changed. UpdatePlayback finds the single library episode that matches the playing media
 * and records its position, duration and finished state. The updatingControls flag, set while
 * RefreshPlaylistChoices reassigns the combo boxes, keeps LibraryFilterChanged from reacting to
 * those changes.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FendeVio;

public partial class MainWindow
{
    /// <summary>
    /// Copies fields from a fresher extraction onto an episode the library already holds; the
    /// target's Url and stored Position are never touched.
    /// </summary>
    private static void CopyMetadata(Episode source, Episode target)
    {
        target.Kind = source.Kind;
        // A channel with a non-empty CatalogName keeps that name; every other kind takes the
        // source title.
        target.Title = target.Kind == "channel" && target.CatalogName.Length > 0 ? target.CatalogName : source.Title;
        // Only a non-blank image replaces the existing one, so a thinner extraction cannot erase
        // artwork.
        if (!string.IsNullOrWhiteSpace(source.Image))
        {
            target.Image = source.Image;
        }
        // A null source number keeps the number the target already had.
        target.ChannelNumber = source.ChannelNumber ?? target.ChannelNumber;
        target.Date = source.Date;
        target.Duration = source.Duration;
        // A related link is accepted only when FavoriteCatalog classifies it as the expected kind,
        // and it is stored in canonical form; otherwise the previous link stays.
        if (FavoriteCatalog.KindOf("", source.RelatedShowUrl) == "show")
        {
            target.RelatedShowUrl = Canonical(source.RelatedShowUrl);
        }
        else if (target.RelatedShowUrl.Length == 0 && FavoriteCatalog.KindOf("", target.SourcePage) == "show")
        {
            // A show card's own page is itself a show; give it the same "Go to
            // show" link that the channel cards already receive.
            target.RelatedShowUrl = target.SourcePage;
        }
        if (FavoriteCatalog.KindOf("", source.RelatedChannelUrl) == "channel")
        {
            target.RelatedChannelUrl = Canonical(source.RelatedChannelUrl);
        }
        target.Show = source.Show;
        target.Hosts = source.Hosts;
        target.Section = source.Section;
        target.SourceRemaining = source.SourceRemaining;
        target.SourcePlayed = source.SourcePlayed;
        // SourcePage is replaced only by a page that passes IsSirius.
        if (IsSirius(source.SourcePage))
        {
            target.SourcePage = source.SourcePage;
        }
    }


    /// <summary>
    /// Mirrors one catalog snapshot into the controls and into the stored progress of the matching
    /// episode.
    /// </summary>
    private void UpdatePlayback(CatalogSnapshot snapshot)
    {
        PlaybackSnapshot? media = snapshot.Playback;
        RenderNowPlaying(media);
        // Enabled when not casting, or when casting media has a positive session id; a null cast
        // Media makes the comparison false.
        PlayPauseButton.IsEnabled = castBridge?.Connected != true || castBridge.Media?.SessionId > 0;
        PlayPauseButton.Content = media?.Playing == true ? "Pause" : "Play";
        CastLabel.Text = (castBridge?.Connected ?? false) ? "Casting" : "Cast";
        CastButton.Tag = castBridge?.Connected == true ? "active" : null;
        var live = castBridge?.Media;
        // A live cast stream has no episode position to record, so only the status line is
        // updated.
        if (live?.Live == true)
        {
            Status.Text = (live.Playing ? "Casting live · " : "Live cast paused · ") + castBridge!.Receiver;
            return;
        }
        if (media is null || media.Title.Length == 0)
        {
            return;
        }
        // Candidates come from the page and the library. The playing episode is ordered first so
        // DistinctBy, which keeps the first of each entity id, keeps that copy. Matching uses the
        // URL's trailing entity id when the media has one, otherwise a case-insensitive title.
        var matches = pageEpisodes.Concat(listening.Episodes.Values)
            .Where(e => IsSirius(e.Url))
            .OrderByDescending(e => e.Url == listening.PlayingEpisode)
            .DistinctBy(e => CastEntity.Parse(e.Url)?.Id ?? e.Url)
            .Where(e => media.EntityId.Length > 0 ? e.Url.EndsWith("/" + media.EntityId, StringComparison.OrdinalIgnoreCase) : e.Title.Equals(media.Title, StringComparison.OrdinalIgnoreCase)).ToList();
        // Exactly one match is required. Two episodes with the same title and no EntityId, no
        // match at all, or a NaN or negative position record nothing.
        if (matches.Count != 1 || !double.IsFinite(media.Position) || media.Position < 0)
        {
            return;
        }
        // Remember may return null; currentEpisodeUrl is still taken from the match before that
        // check.
        var episode = Remember(matches[0]);
        if (media.Playing || currentEpisodeUrl.Length == 0)
        {
            currentEpisodeUrl = matches[0].Url;
        }
        if (episode is null)
        {
            return;
        }
        // A pending resume fires once the requested episode is playing with a known duration and
        // no transition is busy. Returning here keeps this snapshot's starting position from
        // overwriting the stored one before the seek lands.
        if (resumeAfterStart?.Url == episode.Url && media.Playing && media.Duration > 0 && !playbackTransitions.Busy)
        {
            resumeAfterStart = null;
            Seek(resumeAfterPosition, true, episode.Title);
            return;
        }
        // progressEngine remembers which engine last played. A paused engine can overwrite stored
        // progress only if it is that engine or the episode has no position yet. If cast last
        // played and the paused local player reports 30, a stored 600 stays.
        var engine = (castBridge?.Connected ?? false) ? "cast" : "local";
        if (media.Playing)
        {
            progressEngine = engine;
        }
        // A zero position never overwrites progress.
        if (media.Position > 0 && (episode.Position <= 0 || progressEngine == engine))
        {
            episode.Position = media.Position;
        }
        // Once the playlist's current episode is really playing, it leaves that playlist's pending
        // replay list.
        if (media.Playing && episode.Url == listening.PlayingEpisode && listening.QueueReplay.TryGetValue(listening.PlayingPlaylist, out var pending))
        {
            pending.Remove(episode.Url);
        }
        if (media.Playing)
        {
            episode.IgnoreSourceProgress = false;
            episode.LastOpened ??= DateTimeOffset.UtcNow;
        }
        if (double.IsFinite(media.Duration) && media.Duration > 0)
        {
            episode.MediaDuration = media.Duration;
        }
        // Clears the last-ended marker when that episode is playing again without having ended.
        if (media.Playing && !media.Ended && lastEndedEpisode == episode.Url)
        {
            lastEndedEpisode = "";
        }
        if (media.Ended)
        {
            OnEpisodeFinished(episode);
        }
        PlayPauseButton.Content = media.Playing ? "Pause" : "Play";
        CastLabel.Text = (castBridge?.Connected ?? false) ? "Casting" : "Cast";
        CastButton.Tag = castBridge?.Connected == true ? "active" : null;
        // Reads, for example, "Casting · <receiver> · <title> · <clock>" or "Paused · <title> ·
        // <clock>".
        Status.Text = $"{((castBridge?.Connected ?? false) ? (media.Playing ? "Casting · " : "Cast paused · ") + castBridge!.Receiver : media.Playing ? "Playing" : media.Ended ? "Finished" : "Paused")} · {episode.Title} · {Clock(media.Position)}";
    }

    /// <summary>
    /// Rebuilds both playlist combo boxes from the playlist names. "All available" is offered only
    /// as a filter, and a vanished selection falls back to it or to "Listen next".
    /// </summary>
    private void RefreshPlaylistChoices()
    {
        updatingControls = true;
        var filter = PlaylistFilter.SelectedItem as string ?? listening.ActivePlaylist;
        var target = PlaylistTarget.SelectedItem as string;
        var names = listening.Playlists.Keys.ToList();
        PlaylistFilter.ItemsSource = new[] { "All available" }.Concat(names).ToList();
        PlaylistFilter.SelectedItem = filter is not null && names.Contains(filter) ? filter : "All available";
        PlaylistTarget.ItemsSource = names;
        PlaylistTarget.SelectedItem = target is not null && names.Contains(target) ? target : "Listen next";
        updatingControls = false;
    }

    /// <summary>
    /// Ignores changes made before the library is ready or by RefreshPlaylistChoices. Clearing
    /// renderKey forces a full rebuild.
    /// </summary>
    private void LibraryFilterChanged(object sender, RoutedEventArgs e)
    {
        if (!libraryReady || updatingControls)
        {
            return;
        }
        listening.ActivePlaylist = PlaylistFilter.SelectedItem as string ?? "All available";
        listening.StateFilter = ListeningFilter.SelectedIndex;
        listening.SortOrder = EpisodeSort.SelectedIndex;
        renderKey = "";
        RefreshEpisodeList();
        WriteLibrary();
    }

    /// <summary>
    /// Runs the row pipeline: source, category, host, search, listening filter, sort. It then
    /// decides between a no-op notify, an in-place refresh and a rebuild.
    /// </summary>
    private void RefreshEpisodeList()
    {
        if (!libraryReady)
        {
            return;
        }
        RefreshUpNext();
        RenderLibraryHeading();
        UpdateWindowCaption();
        var selectedPlaylist = PlaylistFilter.SelectedItem as string ?? "All available";
        // "All available" merges page rows with the library, keeping the page copy per Key. A
        // playlist yields its keys in order, skipping keys the library no longer holds.
        IEnumerable<Episode> rows = selectedPlaylist == "All available"
            ? pageEpisodes.Concat(listening.Episodes.Values).DistinctBy(e => e.Key)
            : listening.Playlists.GetValueOrDefault(selectedPlaylist, [])
                .Where(listening.Episodes.ContainsKey)
                .Select(k => listening.Episodes[k]);
        if (libraryView == "browse" && browsePageScoped)
        {
            // A truncated extraction is already in memory while the later
            // lists load. Show nothing until loading has finished.
            rows = catalogLoadPending ? [] : pageEpisodes;
        }
        // Favorite views replace any earlier rows with the favorites of that kind.
        if (libraryView is "show" or "host" or "channel")
        {
            rows = listening.Favorites.Where(f => f.Kind == libraryView).Select(FavoriteEpisode);
        }
        else if (libraryView == "categories")
        {
            // A category page is already only its own card; it has no
            // alphabetical roll to narrow down.
            rows = CategoryRows();
        }
        else if (libraryView == "allchannels")
        {
            rows = CategoryEntries().Where(e => FavoriteCatalog.KindOf(e.Kind, e.Url) == "channel").OrderBy(e => e.Title, StringComparer.CurrentCultureIgnoreCase);
        }
        else if (libraryView == "search")
        {
            // Search is a page now: its rows are real Sirius channel/show/host
            // links. Map each non-host row to the library's own episode when
            // the library already knows that link.
            rows = serviceSearchResults.Select(e => e.Kind == "host" ? e
                : listening.Episodes.GetValueOrDefault(Canonical(e.Url)) ?? e);
        }
        // Category pages are themselves the category list, so they are not narrowed by the active
        // category.
        var activeCategory = activeCategoryId.Length > 0 && libraryView is not ("categories" or "allchannels");
        if (activeCategory)
        {
            rows = rows.Where(HasCategory);
        }
        var search = EpisodeSearch.Text.Trim();
        if (libraryView == "browse" && hostName.Length > 0)
        {
            rows = HostRows(rows);
        }
        if (search.Length > 0)
        {
            // Matches across one joined string. "101" therefore finds channel 101 as well as any
            // title or date containing it.
            rows = rows.Where(e => $"{e.ChannelNumber} {e.Title} {e.Show} {e.Hosts} {e.Date} {e.Section}".Contains(search, StringComparison.OrdinalIgnoreCase));
        }
        // These full-library pages deliberately report every loaded row.
        var fixedCatalog = libraryView is "show" or "host" or "channel" or "categories" or "allchannels";
        // 1 unheard and not started, 2 in progress, 3 listened, 4 saved. Fixed catalog pages
        // ignore the filter.
        rows = (fixedCatalog ? 0 : ListeningFilter.SelectedIndex) switch
        {
            1 => rows.Where(e => !e.HasListened && !e.InProgress),
            2 => rows.Where(e => e.InProgress),
            3 => rows.Where(e => e.HasListened),
            4 => rows.Where(e => e.Saved),
            _ => rows
        };
        var fixedOrder = libraryView is "allchannels" or "channel" or "categories";
        // OrderBy is stable, so ties keep the previous order. 1 puts unheard (0) before in
        // progress (1) before listened (2). 2 puts unparsed dates last. 4 puts null LastOpened
        // last in descending order.
        rows = (fixedOrder ? 0 : EpisodeSort.SelectedIndex) switch
        {
            1 => rows.OrderBy(e => e.HasListened ? 2 : e.InProgress ? 1 : 0),
            2 => rows.OrderByDescending(e => SortDate(e.Date)),
            3 => rows.OrderBy(e => e.Title, StringComparer.CurrentCultureIgnoreCase),
            4 => rows.OrderByDescending(e => e.LastOpened),
            _ => rows
        };
        // Channels sort by number, with unnumbered ones last via int.MaxValue. The sort is
        // deferred and runs at ToList, before numbers are borrowed.
        if (libraryView is "allchannels" or "channel")
        {
            rows = rows.OrderBy(e => e.ChannelNumber ?? int.MaxValue).ThenBy(e => e.Title, StringComparer.CurrentCultureIgnoreCase);
        }
        var list = rows.ToList();
        EmptyLibrary.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // A channel arrives as a bare Sirius page. Borrow the number the same
        // channel already carries elsewhere, then roll it with the others.
        foreach (var channel in list.Where(e => e.Kind == "channel" && e.ChannelNumber is null))
        {
            // Borrowing writes into the shared episode object, so the number persists for later
            // refreshes.
            var id = CastEntity.Parse(channel.Url)?.Id;
            channel.ChannelNumber = listening.Episodes.Values.FirstOrDefault(e => e.ChannelNumber > 0 && CastEntity.Parse(e.Url)?.Id == id)?.ChannelNumber;
        }
        if (libraryView is "allchannels" or "channel")
        {
            // Sorted again because borrowed numbers can change the order.
            list = list.OrderBy(e => e.ChannelNumber ?? int.MaxValue).ThenBy(e => e.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        foreach (var row in list)
        {
            UpdateRowActions(row);
        }
        CachedArtwork.Store.Prefetch(list.Select(e => e.Image));
        // Row activity changes should never rebuild the WPF tree. Rebuild
        // only when the source, filters, sort, or row membership changed.
        var context = $"{libraryView}|{serviceSearchQuery}|{hostName}|{activeCategoryId}|{browseDestination}|{selectedPlaylist}|{search}|{ListeningFilter.SelectedIndex}";
        // The key covers every displayed field, so an identical key means nothing on screen
        // changed; rows then only raise change notifications.
        var key = context + JsonSerializer.Serialize(list.Select(e => new { e.Key, e.Title, e.ChannelNumber, e.ShowLine, e.Image, e.Date, e.DisplayDuration, e.Saved, e.HasListened, e.InProgress, e.SourceRemaining, e.LastOpened, e.FavoriteChecked, e.QueueChecked, e.CanFavorite, e.CanQueue }));
        if (key == renderKey)
        {
            foreach (var row in list)
            {
                row.NotifyChanged();
            }
            return;
        }
        renderKey = key;
        // When the same rows are already on screen, refresh them in place
        // instead of rebuilding the list.
        if (context == renderedListContext && EpisodeList.ItemsSource is List<Episode> existing && existing.Count == list.Count && existing.Zip(list).All(pair => ReferenceEquals(pair.First, pair.Second)))
        {
            foreach (var row in existing)
            {
                row.NotifyChanged();
            }
            return;
        }
        // Preserve the user's reading position while the view stays the
        // same. A new view or filter starts at the top.
        var selected = (EpisodeList.SelectedItem as Episode)?.Key;
        // The offset is kept only within the same context. UpdateLayout runs first so the new
        // items exist before scrolling.
        var previousOffset = context == renderedListContext ? FindScrollViewer(EpisodeList)?.VerticalOffset ?? 0 : 0;
        renderedListContext = context;
        EpisodeList.ItemsSource = list;
        EpisodeList.SelectedItem = list.FirstOrDefault(e => e.Key == selected);
        EpisodeList.UpdateLayout();
        FindScrollViewer(EpisodeList)?.ScrollToVerticalOffset(previousOffset);
        LibraryStatus.Text = list.Count > 0 ? $"{list.Count} {(list.Count == 1 ? "item" : "items")} · {selectedPlaylist}" : "No matches. Clear your filters or browse another show.";
    }

    /// <summary>
    /// Depth-first search that returns the first ScrollViewer found, or null.
    /// </summary>
    internal static ScrollViewer? FindScrollViewer(DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is ScrollViewer viewer)
            {
                return viewer;
            }
            if (FindScrollViewer(child) is { } nested)
            {
                return nested;
            }
        }
        return null;
    }

    // Sort the raw date text the page gave us. A bare "Today" or "Yesterday"
    // is pinned to the real today instead of falling through and sorting as
    // though it were the oldest one.
    private static DateTime SortDate(string text)
    {
        if (text.Equals("Today", StringComparison.OrdinalIgnoreCase))
        {
            return DateTime.Today;
        }
        if (text.Equals("Yesterday", StringComparison.OrdinalIgnoreCase))
        {
            return DateTime.Today.AddDays(-1);
        }
        // Parsed as en-US. Unparseable text becomes MinValue and sinks to the bottom of a
        // newest-first sort.
        return DateTime.TryParse(text, CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.None, out var d) ? d : DateTime.MinValue;
    }

    /// <summary>
    /// Returns the selected row, or null with a prompt written to the status line.
    /// </summary>
    private Episode? SelectedEpisode()
    {
        var selected = EpisodeList.SelectedItem as Episode;
        if (selected is null)
        {
            LibraryStatus.Text = "Select an episode first.";
        }
        return selected;
    }

    private void SaveEpisodeClick(object sender, RoutedEventArgs e)
    {
        var selected = SelectedEpisode();
        if (selected is null)
        {
            return;
        }
        // Toggles Saved on the episode Remember returns rather than on the list row; a null result
        // aborts.
        var episode = Remember(selected);
        if (episode is null)
        {
            return;
        }
        episode.Saved = !episode.Saved;
        WriteLibrary();
        RefreshEpisodeList();
    }

    private void ListenedClick(object sender, RoutedEventArgs e)
    {
        if (SelectedEpisode() is { } episode)
        {
            SetEpisodeListened(episode, !episode.HasListened);
        }
    }

    private void AddPlaylistClick(object sender, RoutedEventArgs e)
    {
        if (SelectedEpisode() is { } episode)
        {
            AddEpisodeToPlaylist(episode, PlaylistTarget.SelectedItem as string ?? "Listen next");
        }
    }

    private void CreatePlaylistClick(object sender, RoutedEventArgs e)
    {
        var name = NewPlaylistName.Text.Trim();
        // Rejects blank names, the reserved "All available" and any case-insensitive duplicate.
        if (name.Length == 0 || name.Equals("All available", StringComparison.OrdinalIgnoreCase) || listening.Playlists.Keys.Any(k => k.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            LibraryStatus.Text = "Enter a new, unique playlist name.";
            return;
        }
        listening.Playlists[name] = [];
        NewPlaylistName.Clear();
        RefreshPlaylistChoices();
        PlaylistTarget.SelectedItem = name;
        WriteLibrary();
        LibraryStatus.Text = $"Created {name}. Select an episode and choose Add to playlist.";
    }

    private void MoveUpClick(object sender, RoutedEventArgs e) => MovePlaylistItem(-1);
    private void MoveDownClick(object sender, RoutedEventArgs e) => MovePlaylistItem(1);
    /// <summary>
    /// Swaps the selected episode with its neighbour in the playlist chosen in the filter. Moving
    /// the first item up or the last down does nothing. The sort is reset to 0 so the list shows
    /// playlist order.
    /// </summary>
    private void MovePlaylistItem(int direction)
    {
        if (SelectedEpisode() is not { } episode)
        {
            return;
        }
        var name = PlaylistFilter.SelectedItem as string ?? "";
        if (!listening.Playlists.TryGetValue(name, out var queue))
        {
            LibraryStatus.Text = "Choose a playlist above to arrange its episodes.";
            return;
        }
        var index = queue.IndexOf(PlaylistKey(episode));
        var destination = index + direction;
        if (index < 0 || destination < 0 || destination >= queue.Count)
        {
            return;
        }
        (queue[index], queue[destination]) = (queue[destination], queue[index]);
        EpisodeSort.SelectedIndex = 0;
        WriteLibrary();
        RefreshEpisodeList();
    }

    private void RemovePlaylistClick(object sender, RoutedEventArgs e)
    {
        if (SelectedEpisode() is not { } episode)
        {
            return;
        }
        // Removal needs a real playlist in the filter, not "All available".
        if (!listening.Playlists.TryGetValue(PlaylistFilter.SelectedItem as string ?? "", out _))
        {
            LibraryStatus.Text = "Choose a playlist above before removing an episode.";
            return;
        }
        RemoveQueueItem(PlaylistFilter.SelectedItem as string ?? "", PlaylistKey(episode));
    }

    private void OpenEpisodeClick(object sender, RoutedEventArgs e)
    {
        // Marks the click handled so ancestors in the list do not also react to it.
        e.Handled = true;
        if (((Button)sender).Tag is Episode episode)
        {
            OpenEpisode(episode);
        }
    }

    private void EpisodeDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Double-clicks on interactive child controls are ignored so they act only on their own
        // control.
        if (!IsInteractive(e.OriginalSource as DependencyObject) && SelectedEpisode() is { } episode)
        {
            OpenEpisode(episode);
        }
    }
}
