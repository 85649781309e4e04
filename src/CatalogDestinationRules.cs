using System.Text.RegularExpressions;

namespace FendeVio;

/// <summary>
/// Matches destinations by distinctive words of the expected title that also appear in the actual title.
/// The filler term list prevents generic words from making all shows match.
/// </summary>
public static class CatalogDestinationRules
{
    /// <summary>
    /// Needs two shared words, or one if expected has only one; "The Daily Show" keeps just
    /// "daily". No expected words means no match.
    /// </summary>
    public static bool Matches(string expected, string actual)
    {
        var expectedWords = Words(expected);
        var actualWords = Words(actual).ToHashSet();
        return expectedWords.Length > 0 &&
            expectedWords.Count(actualWords.Contains) >= Math.Min(2, expectedWords.Length);
    }

    /// <summary>
    /// Distinct, so a repeated word cannot count twice toward the threshold.
    /// </summary>
    internal static string[] Words(string value) => Regex.Matches(value.ToLowerInvariant(), @"[\p{L}\p{N}]+")
        .Select(m => m.Value)
        .Where(w => w.Length > 1 && w is not ("the" or "show" or "podcast" or "channel" or "dr" or "official"))
        .Distinct()
        .ToArray();
}
