namespace App.Awards;

internal sealed class WorkedStats
{
    public int QsoCount { get; set; }

    public int DxccCount { get; set; }

    public string Source { get; set; } = Constants.Blank();

    public DateTime UpdatedUtc { get; set; }

    /// <summary>
    /// The default dictionary matches keys ignoring case, so "ab1cd" and "AB1CD" share one entry.
    /// </summary>
    public Dictionary<string, WorkedDetails> Worked { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

internal sealed class WorkedDetails
{
    public List<string> Bands { get; set; } = [];

    public List<string> Modes { get; set; } = [];

    public List<string> Calls { get; set; } = [];
}
