using System.Text.Json.Serialization;
using App.Awards;

namespace DxSpots;

internal sealed class BandInfo
{
    public int QsoCount { get; set; }

    public int DxccCount { get; set; }

    public string Source { get; set; } = Constants.Blank();

    public DateTime UpdatedUtc { get; set; }

    /// <summary>
    /// The default dictionary matches keys ignoring case, so "ab1cd" and "AB1CD" share one entry.
    /// A saved log is read into this same dictionary, so it keeps ignoring case after a restart.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, FilterSet> Worked { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

internal sealed class FilterSet
{
    public List<string> Bands { get; set; } = [];

    public List<string> Modes { get; set; } = [];

    public List<string> Calls { get; set; } = [];

    /// <summary>The first recorded call, and all of them, for matching a spot by its call.</summary>
    public string? SampleCall => Calls.FirstOrDefault();

    public IEnumerable<string>? SampleCalls => Calls;
}
