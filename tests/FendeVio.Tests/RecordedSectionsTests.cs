using System.Text.Json;

namespace FendeVio.Tests;

public class RecordedSectionsTests
{
    const string Id = "0b5f6a52-8a3c-4d1e-9f2a-6c7d8e9f0a1b";

    /// <summary>
    /// The sections are deliberately unsorted. The untitled x and y, which starts past the 600 s
    /// duration, are both dropped.
    /// </summary>
    static RecordedSectionMap Map() => RecordedSections.Parse(JsonSerializer.SerializeToElement(new
    {
        EntityId = Id, Duration = 600,
        Sections = new object[] { new { Id = "2", Title = "Interview", Start = 200 }, new { Id = "1", Title = "Opening", Start = 0 }, new { Id = "x", Title = "", Start = 50 }, new { Id = "y", Title = "Late", Start = 700 } },
    }))!;

    [Fact]
    public void ParseOrdersSectionsAndEndsEachAtTheNext()
    {
        var map = Map();
        // Each section ends where the next starts, and the last ends at Duration.
        Assert.Equal([("Opening", 0d, 200d), ("Interview", 200d, 600d)], map.Sections.Select(s => (s.Title, s.Start, s.End)));
        // The label starts with the section start as m:ss: 200 s is 3:20.
        Assert.Equal("3:20 · Interview", map.Sections[1].Label);
        Assert.Null(RecordedSections.Parse(JsonSerializer.SerializeToElement(new { EntityId = "nope", Duration = 600, Sections = Array.Empty<object>() })));
    }

    [Fact]
    public void AtAndAdjacentFollowPlayerConventions()
    {
        var sections = Map().Sections;
        // The end, 600, is outside every section.
        Assert.Equal("Interview", RecordedSections.At(sections, 250)?.Title);
        Assert.Null(RecordedSections.At(sections, 600));
        Assert.Equal("Interview", RecordedSections.Adjacent(sections, 10, 1)?.Title);
        Assert.Null(RecordedSections.Adjacent(sections, 250, 1));
        // Going back 50 s into a section restarts it. At 1 s in, it goes to the previous section,
        // or to null in the first section.
        Assert.Equal("Interview", RecordedSections.Adjacent(sections, 250, -1)?.Title);
        Assert.Equal("Opening", RecordedSections.Adjacent(sections, 201, -1)?.Title);
        Assert.Null(RecordedSections.Adjacent(sections, 1, -1));
    }

    [Fact]
    public void TuneResponseKeepsNavigableItemsOfTheExpectedEpisode()
    {
        var response = JsonSerializer.SerializeToElement(new
        {
            id = Id,
            streams = new[] { new { metadata = new { aod = new {
                episode = new { id = Id, startTimestamp = "2026-01-01T10:00:00Z", duration = 3_600_000 },
                items = new object[]
                {
                    new { id = "a", name = "Cold open", startTimestamp = "2026-01-01T10:00:00Z", cutFlags = new[] { "NAVIGABLE" } },
                    new { id = "b", name = "Ad break", startTimestamp = "2026-01-01T10:10:00Z", cutFlags = new[] { "AD" } },
                    new { id = "c", name = "Guest", startTimestamp = "2026-01-01T10:20:00Z", cutFlags = new[] { "NAVIGABLE" } },
                },
            } } } },
        });
        // Duration arrives in milliseconds: 3,600,000 ms is 3600 s. Item starts are measured from
        // the episode start: 10:20 minus 10:00 gives 1200 s. The AD item is not navigable and is
        // dropped.
        var map = RecordedSections.ParseTuneResponse(response, Id)!;
        Assert.Equal(3600, map.Duration);
        Assert.Equal([("Cold open", 0d, 1200d), ("Guest", 1200d, 3600d)], map.Sections.Select(s => (s.Title, s.Start, s.End)));
        // A response for a different episode id gives null.
        Assert.Null(RecordedSections.ParseTuneResponse(response, Guid.NewGuid().ToString()));
    }
}
