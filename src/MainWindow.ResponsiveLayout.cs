/*
 * Builds the queue row context menu, adapts the window to its size, skin and library view, and
 * drives section (chapter) navigation and now-playing text for the current media.
 * ConfigureResponsiveLayout recomputes sizes, visibilities, grid placements and shared resource
 * values from measured widths and the window height each time it runs.
 * RefreshRecordedSectionsAsync loads and caches section metadata for non-live media and hands it
 * to RenderSectionNavigation. The seek slider, picker and previous/next buttons all reach that
 * renderer through JumpSection, sharing currentSections and nowMedia. The song-start helpers
 * return a status message for the user rather than throwing, except on cancellation.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace FendeVio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Records the playlist in queueMenuPlaylist and captures the row key. Enabled states are
    /// computed once, when the menu is built, so the Play and Move handlers check QueueContains
    /// again in case the playlist changed while the menu was open.
    /// </summary>
    ContextMenu CreateQueueMenu(QueueRow row, string playlist)
    {
        queueMenuPlaylist = playlist;
        var key = row.Key;
        var catalog = QueueContains(playlist, key);
        var menu = new ContextMenu { Tag = key };
        // The menu opens in its own popup, so the window's resources are merged in to let its
        // items resolve the same resource keys.
        menu.Resources.MergedDictionaries.Add(Resources);
        // Play is offered only for keys that pass IsSirius and contain "/episode-", and only while
        // the playlist still holds the key.
        var play = new MenuItem { Header = "Play now", IsEnabled = catalog && IsSirius(key) && key.Contains("/episode-") };
        play.Click += (_, _) => { if (QueueContains(playlist, key) && listening.Episodes.TryGetValue(key, out var ready)) OpenEpisode(ready, playlist); };
        // IndexOf returns 0 for the first item and -1 when the key is absent, so both cases leave
        // Move to top disabled.
        var top = new MenuItem { Header = "Move to top", IsEnabled = catalog && listening.Playlists[playlist].IndexOf(key) > 0 };
        top.Click += (_, _) => { if (QueueContains(playlist, key)) ReorderUpNext(playlist, key, 0); };
        var remove = new MenuItem { Header = "Remove from playlist", IsEnabled = catalog };
        remove.Click += (_, _) => RemoveQueueItem(playlist, key);
        menu.Items.Add(play); menu.Items.Add(top); menu.Items.Add(new Separator()); menu.Items.Add(remove);
        return menu;
    }
    /// <summary>
    /// Anchors HeaderMore's own context menu to the button and opens it; HeaderMore is shown only
    /// in the narrow layout, where the separate header buttons are collapsed.
    /// </summary>
    void HeaderMoreClick(object sender,RoutedEventArgs e){HeaderMore.ContextMenu.PlacementTarget=HeaderMore;HeaderMore.ContextMenu.IsOpen=true;}
    void TopMenuClick(object sender,RoutedEventArgs e){Topmost=!Topmost;TopButton.Content=Topmost?"On top ✓":"Keep on top";}

    /// <summary>
    /// Every value is recomputed on each call from the current width, height, skin and library
    /// view, so it can be rerun after any resize or view change.
    /// </summary>
    void ConfigureResponsiveLayout()
    {
        // Nothing is laid out while SearchFilters is still null, and the sign-in screen has its
        // own layout.
        if (SearchFilters == null) return;
        if (authScreenActive) { ApplySignInLayout(); return; }
        ApplySidebarLayout();
        // The player is a three-column workspace with internal centering;
        // headers, artwork, copy and controls yield space progressively.
        var width = PresentationGrid.ActualWidth;
        // Estimates the width before the grid is measured; for example, Width 1280 with a 260
        // sidebar and a 0 dock gives 980.
        if (width <= 0) width = Width - SidebarColumn.Width.Value - ClassicDockColumn.Width.Value - 40;
        var narrow = width < 650;
        var shortWindow = Height < 700;
        var tiles = libraryView is "categories" or "allchannels";
        // Tiles are used only for the top-level categories view and only at 560 or more; at a
        // width of 540 the row panel is used instead.
        var tilePanel = libraryView == "categories" && activeCategoryId.Length == 0 && width >= 560 ? "CategoryTiles" : "LibraryRows";
        // The panel is replaced only when a different template is wanted.
        if (!ReferenceEquals(EpisodeList.ItemsPanel, Resources[tilePanel])) EpisodeList.ItemsPanel = (ItemsPanelTemplate)Resources[tilePanel];
        PresentationGrid.Margin = Width < 760 ? new Thickness(10) : new Thickness(20, 16, 20, 12);
        HeaderContent.Margin = narrow ? new Thickness(12, 8, 12, 6) : new Thickness(16, 10, 16, 6);
        SkinHeadline.FontSize = narrow || shortWindow ? 20 : currentSkin.Id is "sports" or "alternative" ? 30 : 26;
        // At width 800 (not narrow) this gives 448; at width 200 (narrow) it gives 128, which is
        // raised to the 150 floor.
        HeaderCopy.MaxWidth = Math.Max(150, width * (narrow ? .64 : .56));
        SkinEyebrow.TextTrimming = TextTrimming.CharacterEllipsis;
        HeaderCopy.Visibility = Height < 980 ? Visibility.Collapsed : Visibility.Visible;
        // At width 1000 this is capped at 640; at width 300 (narrow) it gives 276; at width 200 it
        // is raised to 260.
        SearchBubble.Width = Math.Min(640, Math.Max(260, width - (narrow ? 24 : 32)));
        HeaderSubtitle.Visibility = compact || shortWindow ? Visibility.Collapsed : Visibility.Visible;
        HeaderSubtitle.TextWrapping = TextWrapping.Wrap;
        CompactButton.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        TopButton.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        QuickTuneButton.Content = narrow ? "Tune" : "Quick tune";
        BrowserButton.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        SkinButton.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        // The classic console controls exist only in the retro skin, so ReturnClassic is left
        // untouched by other skins.
        ClassicConsoleMenu.Visibility = currentSkin.Id == "retro" ? Visibility.Visible : Visibility.Collapsed;
        if (currentSkin.Id == "retro") ReturnClassic.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        HeaderMore.Visibility = narrow ? Visibility.Visible : Visibility.Collapsed;
        NowDetails.Visibility = shortWindow || castBridge?.Connected == true ? Visibility.Collapsed : Visibility.Visible;
        if (currentSkin.Id == "retro") ReturnClassic.Content = ClassicView.Visibility == Visibility.Visible ? narrow ? "Hide console" : "Hide classic console" : narrow ? "Console" : "Classic console";
        // A ratio of .40 is assumed when the skin has no photo.
        var artwork = SkinArtwork.Photo(currentSkin.Id); var photoRatio = artwork == null ? .40 : (double)artwork.PixelHeight / artwork.PixelWidth;
        var maxHeaderHeight = Height <= 600 ? 82 : shortWindow ? Height * .18 : Height * .18;
        // At width 900, ratio .40 and height 800: 900 × .40 × .62 = 223.2, clamped to 144 (18% of
        // 800), then raised to the 156 floor. At height 650 the cap and result are both 117, since
        // the floor there is 98.
        SkinHeader.MinHeight = Math.Max(shortWindow ? 98 : 156, Math.Clamp(width * photoRatio * .62, 82, Math.Max(82, maxHeaderHeight)));
        // Once both elements are measured, the scene artwork viewport is aligned to the
        // presentation grid's offset, so the artwork starts where the grid does.
        if (SceneRoot.ActualWidth > 0 && PresentationGrid.ActualWidth > 0)
        {
            var origin = PresentationGrid.TranslatePoint(new Point(), SceneRoot);
            SceneArtwork.Viewport = new Rect(origin.X, origin.Y, PresentationGrid.ActualWidth, SceneRoot.ActualHeight - origin.Y);
        }
        SavedPlaceToolbar.Visibility = (compact || Height < 1050 || narrow || currentSkin.Id == "retro") ? Visibility.Collapsed : Visibility.Visible;
        // PNG-scaled typography can exceed its alpha bubble on compact skins.
        // Preserve the hierarchy but keep all tiers vertically contained.
        Resources["SkinCatalogDetailsVisibility"] = compact || shortWindow ? Visibility.Collapsed : Visibility.Visible;
        CatalogTitle.FontSize = shortWindow ? 18 : 22;
        CatalogTitle.Visibility = shortWindow || libraryView == "search" ? Visibility.Collapsed : Visibility.Visible;
        CategoryToolbar.Visibility = libraryView == "categories" || activeCategoryId.Length > 0 ? Visibility.Visible : Height < 980 ? Visibility.Collapsed : Visibility.Visible;
        CategoryBackButton.Visibility = libraryView == "categories" && activeCategoryId.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        LibraryCategories.Margin = new Thickness(0, 0, 0, shortWindow ? 4 : 10);
        SearchBubble.Margin = shortWindow ? new Thickness(0, 0, 0, 3) : new Thickness(0, 7, 0, 8);
        PlaylistActions.Visibility = tiles || Height < 700 ? Visibility.Collapsed : Visibility.Visible;
        SearchFilters.Visibility = Height < 660 ? Visibility.Collapsed : Visibility.Visible;
        CatalogHeading.Margin = new Thickness(0, 0, 0, shortWindow ? 6 : 12);
        EpisodeColumnHead.Visibility = Height < 980 || narrow ? Visibility.Collapsed : Visibility.Visible;
        // The bottom bar uses PlayerMiddleHost's width only when NowPlayingSurface is hosted there
        // and has been measured; otherwise it uses the presentation width.
        var bottomMiddleWidth = ReferenceEquals(NowPlayingSurface.Parent, PlayerMiddleHost) && PlayerMiddleHost.ActualWidth > 0 ? PlayerMiddleHost.ActualWidth : width;
        var narrowBottom = bottomMiddleWidth < 650;
        // At 500 this gives 360 (narrow bottom); at 900 it gives 680; at 200 it is raised to 135.
        TransportButtons.MaxWidth = Math.Max(135, bottomMiddleWidth - (narrowBottom ? 140 : 220));
        NowPlayingSurface.Padding = shortWindow ? new Thickness(10, 6, 10, 6) : new Thickness(12, 10, 12, 10);
        // Applies to every Button beside PlayPauseButton in its parent panel.
        foreach (var b in ((Panel)PlayPauseButton.Parent).Children.OfType<Button>())
        { b.MinHeight = shortWindow ? 26 : 34; b.Padding = shortWindow ? new Thickness(9, 4, 9, 4) : new Thickness(10, 8, 10, 8); }
        CurrentPlaylistButton.MinHeight = shortWindow ? 26 : 34;
        CurrentPlaylistButton.Padding = shortWindow ? new Thickness(9, 4, 9, 4) : new Thickness(10, 8, 10, 8);
        SeekSlider.Height = 36;
        // The values stored in Resources reach any template that refers to these keys; a zero
        // width hides the date and duration columns in the narrow layout.
        Resources["SkinDateColumn"] = new GridLength(narrow ? 0 : 92);
        Resources["SkinDurationColumn"] = new GridLength(narrow ? 0 : 70);
        Resources["SkinWideMetadataVisibility"] = narrow ? Visibility.Collapsed : Visibility.Visible;
        Resources["SkinCompactMetadataVisibility"] = narrow ? Visibility.Visible : Visibility.Collapsed;
        Resources["SkinThumbSize"] = narrow ? 34.0 : 48.0;
        Resources["SkinThumbnailColumn"] = new GridLength(currentSkin.Id == "retro" ? 0 : narrow ? 44 : 60);
        Grid.SetColumnSpan(EpisodeSearch, narrow || tiles ? 3 : 1);
        ListeningFilter.Visibility = PlaylistFilter.Visibility = tiles ? Visibility.Collapsed : Visibility.Visible;
        Grid.SetColumnSpan(SearchPlaceholder, narrow || tiles ? 3 : 1);
        // With tiles both filter columns collapse to zero. When narrow, the filters split the
        // width equally on row 1, while the search box spans all three columns.
        StateFilterColumn.Width = tiles ? new GridLength(0) : narrow ? new GridLength(1, GridUnitType.Star) : new GridLength(150);
        PlaylistFilterColumn.Width = tiles ? new GridLength(0) : narrow ? new GridLength(1, GridUnitType.Star) : new GridLength(150);
        SearchFilters.ColumnDefinitions[0].Width = narrow && !tiles ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        Grid.SetRow(ListeningFilter, narrow ? 1 : 0); Grid.SetRow(PlaylistFilter, narrow ? 1 : 0);
        EpisodeSearch.Margin = narrow ? new Thickness(0, 0, 0, 6) : new Thickness(0, 0, 10, 0);
        // IsExpanded is set only when the compact state flips, so a manual expand or collapse
        // survives later layout passes at the same size.
        var compactActions = narrow || Height < 980; if (lastCompactActions != compactActions) { PlaylistActions.IsExpanded = !compactActions; lastCompactActions = compactActions; }
        // In the narrow bottom layout the metadata drops to row 1 and spans all four columns.
        Grid.SetRow(NowMetadata, narrowBottom ? 1 : 0); Grid.SetColumn(NowMetadata, narrowBottom ? 0 : 1); Grid.SetColumnSpan(NowMetadata, narrowBottom ? 4 : 1);
        NowMetadata.Margin = narrowBottom ? new Thickness(0, 7, 0, 0) : new Thickness(0, 0, 12, 0);
        NowDevicePanel.Width = double.NaN; NowDeviceImage.Width = 46; NowDeviceImage.Height = 32; NowDeviceModel.Width = double.NaN; NowDeviceModel.MaxWidth = narrowBottom ? 110 : 150;
        NowDeviceModel.FontSize = 14; CurrentPlaylistButton.MaxWidth = narrowBottom ? 105 : 190;
        // The track panel has its own 1200 threshold. Between 650 and 1200 the metadata stays on
        // row 0 while the track panel moves to row 1.
        var narrowBottomTrack = bottomMiddleWidth < 1200;
        Grid.SetRow(NowTrackPanel, narrowBottomTrack ? 1 : 0); Grid.SetColumn(NowTrackPanel, narrowBottomTrack ? 0 : 1); Grid.SetColumnSpan(NowTrackPanel, narrowBottomTrack ? 2 : 1);
        NowTrackPanel.Margin = narrowBottomTrack ? new Thickness(0, 8, 0, 0) : new Thickness(20, 0, 0, 0);
        NowStationName.FontSize = narrowBottom ? 28 : 33; NowSongName.FontSize = narrowBottom ? 27 : 30; NowArtistName.FontSize = 24;
        ConfigureWorkspaceHeight(false);
    }
    async Task RefreshRecordedSectionsAsync()
    {
        // Live media, or media without an entity id, has no sections, so the navigation is
        // cleared.
        var media = nowMedia;
        if (media == null || media.Live || media.EntityId.Length == 0)
        {
            currentSections = null;
            RenderSectionNavigation();
            return;
        }
        var id = media.EntityId;
        if (recordedSectionCache.TryGetValue(id, out var cached))
        {
            currentSections = cached;
            RenderSectionNavigation();
            return;
        }
        // On a cache miss the old sections are cleared before fetching, so the previous media's
        // sections are not shown meanwhile.
        currentSections = null;
        RenderSectionNavigation();
        // Fetching is skipped while a fetch or a playback transition is in progress, or within 3
        // seconds of the last attempt.
        if (sectionFetchBusy || playbackTransitions.Busy || (DateTimeOffset.UtcNow - sectionFetchedAt).TotalSeconds < 3)
            return;
        sectionFetchBusy = true; sectionFetchedAt = DateTimeOffset.UtcNow;
        // The revision is captured so a result that arrives after a playback transition can be
        // recognised and dropped.
        var revision = playbackTransitions.Revision;
        try
        {
            // A connected cast bridge's metadata is used first. If it does not match this entity,
            // the SDK module is asked through a script.
            var metadata = castBridge?.Connected == true ? castBridge.RecordedMetadata : null;
            if (metadata?.EntityId != id && nativeCastSdkUrl.Length > 0)
                metadata = RecordedSections.Parse(await EvaluatePlaybackAsync("(async()=>{const sdk=await import(" + JsonSerializer.Serialize(nativeCastSdkUrl) + ");return sdk.__airwaveRecordedSections?.()??null;})()", true));
            // The result is discarded if it is for another entity, the transition revision moved,
            // or the media changed while awaiting.
            if (metadata?.EntityId != id || revision != playbackTransitions.Revision || nowMedia?.EntityId != id)
                return;
            // At 50 entries, the first key enumerated is removed before the new entry is stored.
            if (recordedSectionCache.Count >= 50) recordedSectionCache.Remove(recordedSectionCache.Keys.First());
            recordedSectionCache[id] = currentSections = metadata;
            RenderSectionNavigation();
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or JsonException or COMException) {}
        finally { sectionFetchBusy = false; }
    }
    /// <summary>
    /// preview is a position to describe instead of the playing position, for example a section
    /// just chosen.
    /// </summary>
    void RenderSectionNavigation(double? preview = null)
    {
        // Sections are shown only when they belong to the current, non-live media.
        var available = currentSections != null && nowMedia is { Live: false } && currentSections.EntityId == nowMedia.EntityId;
        SectionNavigation.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        NowSection.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        TimelineRuler.Sections = available ? currentSections!.Sections : null;
        TimelineRuler.InvalidateVisual();
        if (!available)
        {
            // Fall back to entity-derived labels on clips with no authored
            // chapters rather than leaving the player bottom block empty. A
            // pending seek preview or drag is never replaced: the number under
            // the thumb is the value Enter or release will commit.
            var fallback = nowMedia is { Live: false } && !(preview is double) && !draggingSeek && !seekDebounce.IsEnabled
                && nowMedia.DisplayTitle.Length > 0 && !nowMedia.DisplayTitle.Equals(nowMedia.Title, StringComparison.OrdinalIgnoreCase)
                ? nowMedia.DisplayTitle : "";
            NowSection.Text = fallback.Length > 0 ? "Now · " + fallback : "";
            NowSection.Visibility = fallback.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            SectionPicker.ItemsSource = null; return;
        }
        var sections = currentSections!.Sections;
        // The position is chosen in order: the preview, then the slider value while it is dragged
        // or a debounced seek is pending, then the media's own position.
        var now = preview ?? (draggingSeek || seekDebounce.IsEnabled ? SeekSlider.Value : nowMedia!.Position);
        var current = RecordedSections.At(sections, now);
        NowSection.Text = current == null ? "Before the first section" : (preview == null ? "" : "Seek to · ") + current.Title;
        NowSection.ToolTip = NowSection.Text;
        // updatingSections tells SectionSelected that this selection change comes from code, not
        // from the user.
        updatingSections = true;
        if (!ReferenceEquals(SectionPicker.ItemsSource, sections)) SectionPicker.ItemsSource = sections;
        SectionPicker.SelectedItem = current;
        updatingSections = false;
        // Section stepping is allowed only while seeking is possible, no transition is busy, and a
        // neighbouring section exists in that direction.
        PreviousSection.IsEnabled = SeekSlider.IsEnabled && !playbackTransitions.Busy && RecordedSections.Adjacent(sections, now, -1) != null;
        NextSection.IsEnabled = SeekSlider.IsEnabled && !playbackTransitions.Busy && RecordedSections.Adjacent(sections, now, 1) != null;
        SectionPicker.IsEnabled = SeekSlider.IsEnabled && !playbackTransitions.Busy;
        if (preview != null && current != null) SeekSlider.ToolTip = Clock(now) + " · " + current.Title;
    }
    /// <summary>
    /// Ignores requests for stale sections, a disabled slider or a busy transition. This method
    /// itself only sets the slider value and shows the "Seek to" preview.
    /// </summary>
    void JumpSection(RecordedSection? section)
    {
        if (section == null || currentSections?.EntityId != nowMedia?.EntityId || !SeekSlider.IsEnabled || playbackTransitions.Busy) return;
        // The start is clamped to the slider range; a start of 3700 on a slider ending at 3600
        // gives 3600.
        SeekSlider.Value = Math.Clamp(section.Start, SeekSlider.Minimum, SeekSlider.Maximum);
        RenderSectionNavigation(section.Start);
    }
    /// <summary>
    /// Neighbours are found from the slider value, so repeated clicks step from the previewed
    /// position rather than the playing one.
    /// </summary>
    void PreviousSectionClick(object sender, RoutedEventArgs e) => JumpSection(currentSections == null ? null : RecordedSections.Adjacent(currentSections.Sections, SeekSlider.Value, -1));
    void NextSectionClick(object sender, RoutedEventArgs e) => JumpSection(currentSections == null ? null : RecordedSections.Adjacent(currentSections.Sections, SeekSlider.Value, 1));
    void SectionSelected(object sender, SelectionChangedEventArgs e) { if (!updatingSections && SectionPicker.SelectedItem is RecordedSection section) JumpSection(section); }
    /// <summary>
    /// Returns "" without a bridge; otherwise it returns a status message for the user.
    /// </summary>
    async Task<string> SeekSongStartCastAsync(string id, double timestamp, CancellationToken token)
    {
        var bridge = castBridge; if (bridge == null) return "";
        // Polls up to 16 times at 250 ms intervals, refreshing the session each time, until the
        // receiver reports seekable media.
        for (var attempt = 0; attempt < 16 && bridge.Media is not { CanSeek: true }; attempt++) { await Task.Delay(250, token); await bridge.RefreshSessionAsync(); }
        token.ThrowIfCancellationRequested();
        var media = bridge.Media;
        if (media is not { Live: true, CanSeek: true } || media.EntityId != id) return "Auto-tuned live; this channel does not provide a rewind buffer.";
        // The target is clamped to the live buffer; a timestamp of 1000 with a window of 1100–2000
        // seeks to 1100.
        var target = Math.Clamp(timestamp, media.WindowStartTimestamp, media.WindowEndTimestamp);
        await bridge.SeekLiveAsync(target, id, token);
        // Playing is a prerequisite for a deterministic player-side seek;
        // leave the receiver playing after choosing a song from the catalog.
        // A failed Play still leaves the selected timeline position paused.
        try { await bridge.ResumeAsync(token); }
        catch (OperationCanceledException) { throw; }
        catch { return "Song start selected; press Play to resume the receiver."; }
        // A clamp of up to 2 seconds still counts as the song's beginning; a larger gap reports
        // the closest position instead.
        return Math.Abs(target - timestamp) <= 2 ? "Auto-tuned to the beginning of the song." : "Song start is outside the buffer; playing from the closest available position.";
    }
    async Task<string> SeekSongStartLocalAsync(string id, string title, double timestamp, CancellationToken token)
    {
        // Restores a linear channel return point at position 0 with the song timestamp. The
        // returned text decides whether playback needs an explicit resume.
        var result = await RestorePreviousLocalAsync(new PlaybackReturnPoint("channel-linear", id, title, 0, timestamp), token);
        if (result.Contains("closest available listening position"))
        {
            await EvaluatePlaybackAsync("(async()=>{const sdk=await import(" + JsonSerializer.Serialize(nativeCastSdkUrl) + ");return await sdk.__airwaveResumeEntity?.('channel-linear'," + JsonSerializer.Serialize(id) + ");})()", true);
            token.ThrowIfCancellationRequested();
        }
        return result.Contains("closest available listening position") ? "Auto-tuned to the closest available position to the song's beginning." : "Auto-tuned live; this channel's earlier audio is unavailable.";
    }
    /// <summary>
    /// Fills the station, song, artist and artwork block for the given snapshot. It may also start
    /// a background refresh of live track data.
    /// </summary>
    void RenderTrackIdentity(PlaybackSnapshot? media)
    {
        // The song belongs directly beside the artwork.
        NowTrackPanel.Visibility = media is { Live: true } or { Artist.Length: > 0 } ? Visibility.Visible : Visibility.Collapsed;
        // With no media, the artwork is cleared and its frame hidden.
        if (media == null) { CachedArtwork.SetUrl(NowChannelArtwork, ""); NowChannelArtworkFrame.Visibility = Visibility.Collapsed; return; }
        // liveTrack is used only when it is live data for this same channel.
        var actual = media.Live && liveTrack?.ChannelId == media.EntityId ? liveTrack : null;
        var now = media.LiveTimestamp > 0 ? media.LiveTimestamp : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The track is dropped if it starts after the current timestamp, or if trackTarget is more
        // than 30 seconds from it.
        if (actual is { } live && (live.Start > now || Math.Abs(now - trackTarget) > 30)) actual = null;
        // Keep the play state in the player and station artwork here. The track
        // block is human metadata for the station only.
        var station = media.Live ? listening.Episodes.Values.FirstOrDefault(e => e.CatalogName.Length > 0 && CastEntity.Parse(e.Url)?.Id == media.EntityId)?.CatalogName ?? media.Title : media.Album;
        // The song is left blank when the display title only repeats the station name.
        var song = actual?.Title ?? (media.DisplayTitle != station ? media.DisplayTitle : "");
        var artist = actual?.Artist ?? media.Artist;
        NowStationName.Text = station; NowSongName.Text = song; NowArtistName.Text = artist;
        // Episodes with an exact entity match sort first (true before false). Title or
        // catalog-name matches are used only when no exact match has an image.
        var stationKnown = listening.Episodes.Values.Where(e => e.Image.Length > 0 && (CastEntity.Parse(e.Url)?.Id == media.EntityId || e.Title == station || e.CatalogName == station)).OrderByDescending(e => CastEntity.Parse(e.Url)?.Id == media.EntityId).Select(e => e.Image).FirstOrDefault() ?? "";
        // The placeholder is set before the URL, so a placeholder is in place when the URL is
        // empty.
        CachedArtwork.SetPlaceholder(NowChannelArtwork, ArtworkPlaceholders.Kind(station + " " + artist + " " + song, media.Live ? "channel" : "show"));
        CachedArtwork.SetUrl(NowChannelArtwork, stationKnown);
        NowChannelArtworkFrame.Visibility = Visibility.Visible;
        // Long artist/title/station text may be clipped; exact labels remain discoverable.
        NowStationName.ToolTip = station; NowSongName.ToolTip = NowSongName.Text; NowArtistName.ToolTip = NowArtistName.Text;
        // A refresh starts only for live GUID entities outside the sign-in screen, with an SDK URL
        // and no fetch in flight. It also needs a new channel, a timestamp more than 30 seconds
        // from the target, or 8 seconds since the last fetch. The call is not awaited.
        if (media.Live && !authScreenActive && Guid.TryParse(media.EntityId, out _) && nativeCastSdkUrl.Length > 0 && !trackBusy && (trackRequestedId != media.EntityId || Math.Abs(now-trackTarget)>30 || (DateTimeOffset.UtcNow-trackFetched).TotalSeconds>=8)) RefreshTrackIdentityAsync(media.EntityId, now);
    }
}
