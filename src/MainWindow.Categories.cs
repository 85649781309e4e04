/*
 * Manages the category side of the library: it decides when a browse destination has finished
 * loading, pages through a category channel feed to fill in channel details, suggests category ids
 * from episode text, and builds the rows shown while browsing categories. Catalog paging keeps its
 * place in the categoryCatalogPending queue and the categoryCatalogAnchors set, and the busy and
 * complete flags stop a call from re-entering or repeating. Category membership uses recorded
 * entries in listening.CategoryAssignments when they exist and regex suggestions otherwise. Menu
 * handlers and the editor dialog change activeCategoryId or listening.Categories, then clear
 * renderKey and refresh the list.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace FendeVio;

public partial class MainWindow
{
    /// <summary>
    /// Start time of the current browse request; RefreshCatalogDestination measures elapsed time
    /// from it for its 6 second grace period and 25 second timeout.
    /// </summary>
    private DateTimeOffset browseRequestedAt;
    private bool categoryCatalogBusy;
    private bool categoryCatalogComplete;

    /// <summary>
    /// Returns true only when no load is pending or the snapshot has items. Every other outcome
    /// returns false, including a timeout or a fallback to linked stations, and those cases fill
    /// the title, description and pageEpisodes themselves.
    /// </summary>
    private bool RefreshCatalogDestination (CatalogSnapshot snapshot)
    {
        if (!catalogLoadPending) return true;
        // After 25 seconds the request is abandoned whatever the snapshot holds, so a page that
        // never settles cannot leave the listing pending.
        if ((DateTimeOffset.UtcNow - browseRequestedAt).TotalSeconds >25) 
        {
            catalogLoadPending = false;
            pageEpisodes = [];
            CatalogTitle.Text = browseDestinationTitle;
            CatalogDescription.Text = "This listing did not finish loading. Try Open again or use Player & sign in.";
            return false;
        }
        // Ignores snapshots for another URL, snapshots still loading, and snapshots whose title
        // does not match the requested destination.
        if (Canonical (snapshot.Url)!=browseDestination || snapshot.Loading || !CatalogDestinationRules.Matches(browseDestinationTitle, snapshot.Title))
            return false;
        if (snapshot.Items.Count > 0) 
        {
            catalogLoadPending = false;
            requestedCatalogPage = "";
            return true;
        }
        // An empty item list gets 6 seconds to fill in before the linked-station fallback is used.
        if ((DateTimeOffset.UtcNow-browseRequestedAt).TotalSeconds < 6.0) 
            return false;
        // Keeps linked entries whose URL parses as channel-linear, rewrites each one in place to a
        // canonical channel entry, and drops repeats by Key.
        pageEpisodes=
        (
            from e in snapshot.LinkedChannels
            where CastEntity.Parse(e.Url)?.Type =="channel-linear"
            select e
        ).Select(e => { e.Url = Canonical(e.Url); e.Kind = "channel"; return e; }).DistinctBy(e => e.Key).ToList();
        catalogLoadPending = false;
        requestedCatalogPage = "";
        CatalogTitle.Text = browseDestinationTitle;
        CatalogDescription.Text = pageEpisodes.Count > 0
            ? "Listen to the linked station below."
            : "SiriusXM has not supplied a list here. The official page is available in Player & sign in.";
        return false;
    }

    private async Task LoadCategoryCatalogAsync()
    {
        // Returns early while a run is active, after the lineup has finished, during the auth
        // screen, or when nativeCastSdkUrl is empty.
        if (categoryCatalogBusy || categoryCatalogComplete || authScreenActive || nativeCastSdkUrl.Length==0)
            return;
        categoryCatalogBusy = true;
        categoryCatalogStatus="Loading channel categories…";
        if (libraryView is "categories" or "allchannels" or "channel")
            RenderLibraryHeading();
        try
        {
            int pages = 0;
            // Each call fetches at most 120 new pages. Whatever is left stays queued for the next
            // call.
            while (categoryCatalogPending.Count > 0 && pages < 120)
            {
                string anchor = categoryCatalogPending.Dequeue();
                // The anchors set skips pages already fetched, because previous and next links can
                // lead back to pages seen earlier.
                if (!categoryCatalogAnchors.Add(anchor))
                    continue;
                pages++;
                CategoryChannelPage? page;
                // On an exception the anchor is put back in the queue before rethrowing, so the
                // outer catch records a pause and the next call retries the same page.
                try { page = await ReadAlertFeedAsync<CategoryChannelPage>("__airwaveCategoryChannels", anchor); }
                catch { categoryCatalogAnchors.Remove(anchor); categoryCatalogPending.Enqueue(anchor); throw; }
                // A null page is requeued and ends the loop. The queue is then not empty, so the
                // lineup stays incomplete.
                if (page == null) { categoryCatalogAnchors.Remove(anchor); categoryCatalogPending.Enqueue(anchor); break; }
                // Only rows with a GUID id, type channel-linear and a non-empty name are used.
                foreach (CategoryChannel channel in page.Rows.Where(c => Guid.TryParse(c.Id, out _) && c.Type == "channel-linear" && c.Name.Length > 0))
                {
                    string url = "https://www.siriusxm.com/player/channel-linear/entity/" + channel.Id;
                    if (!listening.Episodes.TryGetValue(url, out Episode? episode))
                        listening.Episodes[url] = episode = new Episode { Kind = "channel", Title = channel.Name, Url = url, Show = channel.Description };
                    // Updates every channel episode whose parsed id matches, not only the one
                    // stored under the built URL, so other URL forms of the same channel get the
                    // same name, genre, number and image.
                    foreach (Episode e in listening.Episodes.Values.Where(e => e.Kind=="channel" && CastEntity.Parse(e.Url)?.Id == channel.Id))
                    {
                        e.CatalogName=channel.Name;e.Title=channel.Name;
                        e.CatalogGenre=channel.Genre;
                        // Channel numbers are copied only when positive. Zero or a missing number
                        // leaves the existing value.
                        if(channel.Number is>0) e.ChannelNumber=channel.Number;
                        if(ArtworkStore.Allowed(channel.Image))e.Image=channel.Image;
                    }
                }
                CachedArtwork.Store.Prefetch(page.Rows.Select(c => c.Image));
                // Queues both neighbouring pages when they are GUIDs not yet fetched, so paging
                // goes in both directions from any starting anchor.
                foreach (string target in new[] { page.Previous, page.Next })
                    if (Guid.TryParse(target, out _) && !categoryCatalogAnchors.Contains(target)) categoryCatalogPending.Enqueue(target);
                categoryCatalogStatus="Loading channel categories…";
                // Clearing renderKey makes the next refresh redraw the list even if the visible
                // state looks unchanged.
                renderKey="";
                if (libraryView is "categories" or "allchannels" or "channel")
                    RefreshEpisodeList();
                // A 120 ms pause between page reads.
                await Task.Delay(120);
            }
            // Complete only when the queue is empty. Stopping at the page cap or on a null page
            // leaves it false, so reopening Categories continues.
            categoryCatalogComplete = categoryCatalogPending.Count == 0;
            categoryCatalogStatus = categoryCatalogComplete ? "Channel lineup loaded" : "More channels will load when you reopen Categories";
            WriteLibrary();
        }
        catch { categoryCatalogStatus = "Channel catalog paused. Reopen Categories to retry; your saved categories remain available."; }
        finally
        {
            // Clears the busy flag on every exit path, including failures, so a later call can
            // resume.
            categoryCatalogBusy = false; renderKey="";
            if (libraryView is "categories" or "allchannels" or "channel") RefreshEpisodeList();
        }
    }

    /// <summary>
    /// Joins title, show, hosts, section and genre into one string, which is both the cache key and
    /// the regex input. With only the title "Howard 100" set, the result is howard-stern and
    /// stern-live.
    /// </summary>
    private static IEnumerable<string> SuggestedCategories (Episode e)
    {
        string key = string.Join(' ',e.Title,e.Show,e.Hosts,e.Section,e.CatalogGenre);
        if (categorySuggestionCache.TryGetValue(key,out string[]? cached))return cached;
        // Once the cache grows past 10,000 entries it is emptied completely rather than trimmed.
        if (categorySuggestionCache.Count>10_000)categorySuggestionCache.Clear();
        (string Id,string Pattern)[] rules =
        [
            ("howard-stern",@"Howard\s*(?:Stern|100|101)|Sternthology"),("stern-history",@"Howard.*History|Sternthology"),
            ("stern-specials",@"Howard.*Specials"),("stern-music",@"Howard.*Music"),("stern-live",@"Howard\s*(?:100|101)"),
            ("talk-comedy",@"comedy|comedian|Howard\s*Stern|Conan|Laugh|Netflix.*Joke|Raw Dog|Jeff.*Larry"),
            ("talk-conservative",@"Hannity|Patriot|Megyn Kelly|Mark Levin|Glenn Beck|Ben Shapiro"),
            ("talk-progressive",@"Stephanie Miller|Progress|Thom Hartmann"),("news-conservative",@"Fox News|Fox Business|Hannity"),
            ("news-progressive",@"MSNBC"),("news-us",@"CNN|Fox News|MSNBC|CNBC|C-SPAN|POTUS|NPR|Bloomberg"),("news-world",@"BBC|World Service|World News|France 24"),
            ("news-politics",@"POTUS|C-SPAN|politic"),("talk-advice",@"Dr\.? Laura|Doctor Radio|Dave Ramsey|Relationships"),
            ("talk-entertainment",@"Andy Cohen|Radio Andy|Entertainment|Celebrity|Stars|Radio Classics"),("talk-crime",@"Dateline|Crime|Thing About Pam|Nancy Grace"),
            ("sports-football",@"NFL|football|Vikings|Cowboys|Packers"),("sports-basketball",@"NBA|basketball"),
            ("sports-baseball",@"MLB|baseball"),("sports-soccer",@"soccer|Premier League|SiriusXM FC"),("sports",@"sport|ESPN|NASCAR|NHL|PGA|golf|tennis|racing|UFC|fight nation"),
            ("music-alternative",@"alternative|alt nation|lithium|indie|XMU|Jane.s Addiction"),
            ("music-country",@"country|Willie|Y2Kountry|Highway|Prime Country|Outlaw|Dwight Yoakam|Bluegrass|No Shoes"),
            ("music-classical",@"classical|symphony|pops|opera|Bach|Beethoven"),
            ("music-hiphop",@"hip.hop|rap\b|shade\s*45|Rock the Bells|LL COOL J|Snoop"),
            ("music-rock",@"rock|Beatles|Pearl Jam|Tom Petty|Grateful Dead|Elvis|Octane|Turbo|Liquid Metal|Classic Vinyl|Classic Rewind|Phish|Ozzy|Boneyard|Hair Nation|Garage|Deep Tracks|Bruce Springsteen|E Street|Jimi Hendrix|Led Zeppelin"),
            ("music-pop",@"\bpop\b|Hits|The Pulse|Miley Cyrus|Pitbull|Kelly Clarkson|Katy Perry|Taylor Swift|Madonna"),
            ("music-jazz",@"jazz|blues|soul|R&B|Motown|B.B. King|Sinatra|Watercolors"),
            ("music-dance",@"dance|electronic|BPM|Diplo|Chill|EDM"),("music-decades",@"[4-9]0s|2000s|2010s|oldies|[4-9]0.s|Mosaic|The Blend|The Bridge"),
            ("music",@"music|holiday|Christmas|reggae|reggaeton|Latin|Salsa|Gospel|Christian|Broadway|Disney|Soundtrack|Spa|Coffee House|Acoustic")
        ];
        // Results follow the order of the rules table, and one text can match several rules.
        return categorySuggestionCache[key]=rules.Where(r => Regex.IsMatch(key,r.Pattern,RegexOptions.IgnoreCase|RegexOptions.CultureInvariant)).Select(r=>r.Id).Distinct().ToArray();
    }

    /// <summary>
    /// Recorded assignments for any of the episode's keys replace the suggestions entirely.
    /// Suggestions are used only when nothing is recorded.
    /// </summary>
    private IEnumerable<string> CategoryIds (Episode episode)
    {
        string[] recorded = ClassificationKeys(episode).Distinct().Where(listening.CategoryAssignments.ContainsKey).ToArray();
        if(recorded.Length>0)return recorded.SelectMany(k=>listening.CategoryAssignments[k]).Distinct();
        HashSet<string> ids=[.. SuggestedCategories(episode)];
        // Without recorded ids, the episode also inherits suggestions from channel episodes
        // matching its RelatedChannelUrl, or whose title equals its Show ignoring case.
        foreach (Episode parent in listening.Episodes.Values.Where(e => e.Kind=="channel" && (e.Url==episode.RelatedChannelUrl || e.Title.Equals(episode.Show,StringComparison.OrdinalIgnoreCase))))
            ids.UnionWith(SuggestedCategories(parent));
        // Items with no assignment and no suggestion fall under "uncategorized".
        return ids.Count>0?ids:["uncategorized"];
    }

    /// <summary>
    /// Uppercases the title and turns each run of characters that are not letters or digits into
    /// one space, then trims the result. "Hits 1!" becomes "HITS 1".
    /// </summary>
    private static string CatalogCardKey (string title)=>
        Regex.Replace(title.Normalize().ToUpperInvariant(),@"[^\p{L}\p{N}]+"," ").Trim();

    /// <summary>
    /// Sorting assigned entries first means DistinctBy keeps an assigned entry when duplicates
    /// exist. The duplicate key is the kind plus the GUID in the last path segment, or the full URL
    /// when that segment is not a GUID.
    /// </summary>
    private IEnumerable<Episode> CategoryEntries() =>
        listening.Episodes.Values
            .Where(e => FavoriteCatalog.IsPlayerUrl(e.Url) && FavoriteCatalog.KindOf(e.Kind,e.Url) is "show" or "channel" or "host")
            .OrderByDescending(e => listening.CategoryAssignments.ContainsKey(ClassificationKey(e)))
            .DistinctBy(e => FavoriteCatalog.KindOf(e.Kind, e.Url) + "|" + ((Guid.TryParse(new Uri(e.Url).AbsolutePath.Trim('/').Split('/')[^1], out Guid id) ? id.ToString() : e.Url)));

    /// <summary>
    /// Yields a back row when inside a category, then one row per child category, then the matching
    /// shows and channels when a category is active.
    /// </summary>
    private IEnumerable<Episode> CategoryRows()
    {
        Episode[] entries = [.. CategoryEntries()];
        if (activeCategoryId.Length > 0)
        {
            listening.Categories.First(c => c.Id==activeCategoryId);
            yield return new Episode { Kind="category", Title="‹ All categories", Url="category:", Show="Choose another category" };
        }
        foreach (LibraryCategory c in listening.Categories.Where(c => c.ParentId==activeCategoryId))
        {
            // The count includes entries in any descendant category, because InBranch is checked
            // against c.Id.
            int count = entries.Count(e => CategoryIds(e).Any(id => CategoryTree.InBranch(listening.Categories, id, c.Id)));
            yield return new Episode
            {
                Kind="category",Title=c.Name,Url="category:"+c.Id,
                Show=$"{count} shows and channels",
                Section=string.Join(" · ", listening.Categories.Where(x => x.ParentId==c.Id).Select(x => x.Name))
            };
        }
        // Entries sharing a kind and normalized name collapse to one, preferring an assigned entry
        // and then a channel-linear URL. Channels sort first by number, with missing numbers last,
        // then everything sorts by title.
        if (activeCategoryId.Length > 0)
            foreach (Episode e in entries.Where(HasCategory)
                .GroupBy(e => FavoriteCatalog.KindOf(e.Kind,e.Url) + "|" + CatalogCardKey(e.CatalogName.Length>0?e.CatalogName:e.Title))
                .Select(g => g.OrderByDescending(e => listening.CategoryAssignments.ContainsKey(ClassificationKey(e)))
                    .ThenByDescending(e => CastEntity.Parse(e.Url)?.Type=="channel-linear").First())
                .OrderBy(e => e.Kind == "channel" ? 0 : 1)
                .ThenBy(e => e.Kind == "channel" ? e.ChannelNumber ?? int.MaxValue : int.MaxValue)
                .ThenBy(e => e.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToArray())
                yield return e;
    }
    private void CategoriesNavClick(object sender,RoutedEventArgs e){OpenClassicLibrary();EpisodeSearch.Text="";SetCategory("");}
    private void AllChannelsNavClick(object sender, RoutedEventArgs e){ OpenClassicLibrary();  EpisodeSearch.Text=""; SetLibraryView ("allchannels"); Views.SelectedItem=LibraryTab;}

    /// <summary>
    /// Version 1 or lower adds every default category. Version 2 adds only howard-stern and its
    /// children. Existing ids are never duplicated, and setting version 3 stops this from running
    /// again.
    /// </summary>
    private void InitializeQuickTuneExamples()
    {
        if(listening.OrganizationVersion>=3)
            return;
        foreach(LibraryCategory c in CategoryTree.Defaults().Where(c=>listening.OrganizationVersion<2||c.Id=="howard-stern"||c.ParentId=="howard-stern"))
            if(!listening.Categories.Any(x=>x.Id==c.Id)) listening.Categories.Add(c);
        listening.OrganizationVersion=3;
    }

    /// <summary>
    /// Uses "episode" as the kind when KindOf returns an empty string.
    /// </summary>
    private static string ClassificationKey (Episode e) =>
        FavoriteCatalog.Identity(FavoriteCatalog.KindOf(e.Kind,e.Url) is { Length:>0 }k ? k : "episode",e.Title,e.Url);
    /// <summary>
    /// The episode's own key comes first, followed by one key per favorite choice, so an assignment
    /// recorded under any of them applies.
    /// </summary>
    private IEnumerable<string> ClassificationKeys (Episode e) =>
        new[]{ClassificationKey(e)}.Concat(FavoriteChoices(e).Select(f => FavoriteCatalog.Identity(f.Kind,f.Name,f.Url)));
    private bool HasCategory (Episode e) =>
        CategoryIds(e).Any(id => CategoryTree.InBranch(listening.Categories, id, activeCategoryId));
    /// <summary>
    /// Moves to the parent of the active category, or to the top level when it has no parent or was
    /// not found.
    /// </summary>
    private void CategoryBackClick (object sender,RoutedEventArgs e) =>
        SetCategory(listening.Categories.FirstOrDefault(c => c.Id == activeCategoryId)?.ParentId ?? "");

    private void SetCategory (string id)
    {
        // An unknown id resets to the top level instead of keeping a stale filter.
        activeCategoryId = listening.Categories.Any(c=>c.Id==id) ? id : "";
        SetLibraryView ("categories");
        Views.SelectedItem = LibraryTab;
        CategoryFilterButton.Content = activeCategoryId.Length>0 ? CategoryTree.Path(listening.Categories,activeCategoryId)+" ⌄" : "All categories ⌄";
    }

    private void CategoryFilterClick (object sender,RoutedEventArgs e)
    {
        // Merging the window's resources gives the popup menu the same styles as the window.
        ContextMenu menu=new();menu.Resources.MergedDictionaries.Add(Resources);
        MenuItem all=new(){Header="All categorized items"};all.Click+= (_,_)=>SetCategory("");
        menu.Items.Add(all);menu.Items.Add(new Separator());
        foreach (LibraryCategory c in listening.Categories.Where(c => c.ParentId.Length==0)) menu.Items.Add(CategoryBrowseItem(c));
        menu.Items.Add(new Separator());
        MenuItem edit=new(){Header="Edit categories…"};edit.Click+=ManageCategoriesClick;menu.Items.Add(edit);
        menu.PlacementTarget=CategoryFilterButton;menu.IsOpen=true;
    }

    private void ManageCategoriesClick (object sender,RoutedEventArgs e)
    {
        CategoryEditorWindow editor=new(listening.Categories){Owner=this};
        // A cancelled dialog leaves categories and assignments unchanged.
        if (editor.ShowDialog()!=true) return;
        listening.Categories=editor.Categories;
        HashSet<string> ids=[.. listening.Categories.Select(c=>c.Id)];
        // Works on a copy so entries can be removed during the loop. Ids of deleted categories are
        // pruned, and a key is dropped only when that pruning empties its list.
        foreach ((string key,List<string> assigned) in listening.CategoryAssignments.ToArray())
            if (assigned.RemoveAll(id=>!ids.Contains(id))>0 && assigned.Count==0) listening.CategoryAssignments.Remove(key);
        if (!ids.Contains(activeCategoryId)) activeCategoryId="";
        WriteLibrary();
        renderKey="";
        // SetCategory also revalidates activeCategoryId and updates the filter button text.
        if (libraryView=="categories") SetCategory(activeCategoryId); else RefreshEpisodeList();
    }

    private void QuickTuneClick (object sender,RoutedEventArgs e)
    {
        ContextMenu menu=new();menu.Resources.MergedDictionaries.Add(Resources);
        foreach (LibraryCategory c in listening.Categories.Where(c => c.ParentId.Length==0)) menu.Items.Add(CategoryBrowseItem(c));
        menu.Items.Add(new Separator());MenuItem custom=new(){Header="Organize quick tune…"};
        // "Organize quick tune…" opens the top level of Categories rather than the editor dialog.
        custom.Click+= (_,_)=>SetCategory("");
        menu.Items.Add(custom);
        menu.PlacementTarget=QuickTuneButton;menu.IsOpen=true;
    }
}
