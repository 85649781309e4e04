namespace FendeVio;

/// <summary>The listening card's quick-tune menu: the category seeded with its children (InitializeQuickTuneExamples).</summary>
public static class ListeningCard
{
    /// <summary>
    /// Id of the category used as the quick-tune menu.
    /// </summary>
    public const string QuickTuneId = "howard-stern";
}
