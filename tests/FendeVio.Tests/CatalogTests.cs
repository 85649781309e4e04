namespace FendeVio.Tests;

public class CatalogTests
{
    const string Show = "https://www.siriusxm.com/player/show/entity/2f3b7c4e-0d6a-4b8e-9c41-5a7d1e2f9b01";

    [Fact]
    public void FavoriteToggleAddsCanonicalCardAndRemovesItByIdentity()
    {
        var favorites = new List<FavoriteCard>();
        // Adding returns true. The name is trimmed, and the query and trailing slash are dropped
        // from the URL.
        Assert.True(FavoriteCatalog.Toggle(favorites, new FavoriteCard("show", "  Morning Mashup ", Show + "/?ref=home")));
        Assert.Equal(new FavoriteCard("show", "Morning Mashup", Show), favorites.Single());
        // Identity is kind plus canonical URL; the name does not count.
        Assert.True(FavoriteCatalog.Contains(favorites, new FavoriteCard("show", "Other name", Show + "/")));
        // Toggling an existing card removes it and returns false.
        Assert.False(FavoriteCatalog.Toggle(favorites, new FavoriteCard("show", "Morning Mashup", Show)));
        Assert.Empty(favorites);
    }

    [Fact]
    public void FavoritesRejectWrongKindsAndForeignSitesAndMergeHostsByName()
    {
        // The kind must fit the link's path, and the link must be on the SiriusXM site.
        Assert.False(FavoriteCatalog.Valid(new FavoriteCard("channel", "Hits 1", Show)));
        Assert.False(FavoriteCatalog.Valid(new FavoriteCard("show", "Fake", "https://example.com/player/show/x")));
        // An empty kind is taken from the path; a talent link means a host.
        Assert.Equal("host", FavoriteCatalog.KindOf("", "https://www.siriusxm.com/player/talent/howard"));
        // Host names merge regardless of case and punctuation, keeping the first spelling. The
        // show with no name is dropped.
        var merged = FavoriteCatalog.Normalize([new("host", "Dr. Laura", ""), new("host", "dr laura", ""), new("show", "", Show)]);
        Assert.Equal("Dr. Laura", merged.Single().Name);
    }

    [Fact]
    public void HostIsOnAirOnlyInsideItsWindowAndWhenEveryNameWordMatches()
    {
        // "Dr. Laura" matches the joined word "DrLaura".
        Assert.True(HostRelevance.OnAir("Dr. Laura", "The DrLaura Program", 100, 200, 150));
        // The window's end (200) is excluded.
        Assert.False(HostRelevance.OnAir("Dr. Laura", "The DrLaura Program", 100, 200, 200));
        // "Cohen" does not match "Cohens"; every name word must match.
        Assert.False(HostRelevance.Matches("Andy Cohen", "Andy Cohen's Daddy Issues".Replace("Cohen's", "Cohens")));
        // "DJ" is not required to appear.
        Assert.True(HostRelevance.Matches("DJ Khaled", "Khaled Radio"));
    }

    [Fact]
    public void ShowListingsMatchOnTwoDistinctiveWordsIgnoringFillerOrOnAOneWordTitle()
    {
        Assert.True(CatalogDestinationRules.Matches("The Howard Stern Show", "Howard Stern: Live from the studio"));
        // Only one distinctive word is shared; "Show" does not count.
        Assert.False(CatalogDestinationRules.Matches("Howard Stern Show", "Howard 100 News"));
        // A title made only of filler words never matches, even itself.
        Assert.False(CatalogDestinationRules.Matches("The Official Show Podcast", "The Official Show Podcast"));
        // With "Dr." ignored, "Jazz" is a one-word title and matches alone.
        Assert.True(CatalogDestinationRules.Matches("Dr. Jazz", "Real Jazz"));
        Assert.False(CatalogDestinationRules.Matches("Jazz", "Classic Rewind"));
    }

    [Fact]
    public void CategoryTreeDropsBadRowsBreaksCyclesAndWalksBranches()
    {
        // In the input, a and b are each other's parent, c's parent is missing, one id has a
        // space, and "a" appears twice.
        var rows = CategoryTree.Normalize([new("a", " Alpha ", "b"), new("b", "Beta", "a"), new("c", "Gamma", "missing"), new("bad id", "X"), new("d", "Delta", "e"), new("e", "Epsilon"), new("a", "Again")]);
        // The bad id and the second "a" are dropped, and the rest keep their first order.
        Assert.Equal(["a", "b", "c", "d", "e"], rows.Select(r => r.Id));
        Assert.Equal("Alpha", rows[0].Name);
        // The a/b cycle and the missing parent both leave rows at the root.
        Assert.All(rows.Take(3), r => Assert.Equal("", r.ParentId));
        // This asks whether d lies in e's branch, so the order of ids matters.
        Assert.True(CategoryTree.InBranch(rows, "d", "e"));
        Assert.False(CategoryTree.InBranch(rows, "e", "d"));
        Assert.Equal("Epsilon › Delta", CategoryTree.Path(rows, "d"));
        // Sibling names clash regardless of case, unless the clash is the row being renamed. A
        // parent that does not exist allows no name.
        Assert.False(CategoryTree.CanName(rows, "delta", "e"));
        Assert.True(CategoryTree.CanName(rows, "delta", "e", except: "d"));
        Assert.False(CategoryTree.CanName(rows, "New", "missing"));
    }

    [Fact]
    public void DefaultCategoriesFormOneTree()
    {
        var defaults = CategoryTree.Defaults();
        // The defaults are already in normalized form.
        Assert.Equal(defaults, CategoryTree.Normalize(defaults));
        Assert.Equal("News › Politics › World", CategoryTree.Path(defaults, "politics-world"));
    }
}
