/*
 * Checks that LogFile turns ADIF text into counts of contacts and worked entities with the bands,
 * modes and calls of each entity, and that SaveLog and LoadLog keep them.
 */
using App.Awards;

namespace DXWidget.Mac.Tests;

public class WorkedLogTests
{
    // A standard ADIF record.
    private static string Record(string call, string entity, string band, string mode) =>
        Tag("CALL", call) + Tag("COUNTRY", entity) + Tag("BAND", band) + Tag("MODE", mode) + "<EOR>\n";

    private static string Tag(string name, string value) => $"<{name}:{value.Length}>{value} ";

    [Fact]
    public void AdifLogGivesWorkedStatisticsAndSurvivesSave()
    {
        // The Italy record has no CALL and is skipped, and DL3ABC has FREQ 18.100 instead of BAND,
        // so four contacts across Germany and France remain.
        var adif = Record("DL1ABC", "Germany", "20m", "SSB") + Record("F5XYZ", "France", "40m", "CW")
            + Record("DL2XYZ", "Germany", "40m", "CW") + Tag("COUNTRY", "Italy") + "<EOR>"
            + Tag("CALL", "DL3ABC") + Tag("COUNTRY", "Germany") + Tag("FREQ", "18.100") + Tag("MODE", "FT8") + "<EOR>";

        var stats = LogFile.ParseAdif(adif);

        // The record with no call is skipped; one with no band takes it from its frequency.
        Assert.Equal(4, stats.QsoCount);
        Assert.Equal(2, stats.DxccCount);
        // Entity keys are looked up both as GERMANY and as germany, and bands come back
        // upper-cased.
        Assert.Equal(["20M", "40M", Constants.ddu()], stats.Worked["GERMANY"].Bands);
        Assert.Equal(["SSB", "CW", "FT8"], stats.Worked["germany"].Modes);

        LogFile.SaveLog(stats);
        var loaded = LogFile.LoadLog();
        Assert.Equal(4, loaded.QsoCount);
        Assert.Equal(["DL1ABC", "DL2XYZ", "DL3ABC"], loaded.Worked["GERMANY"].Calls);
    }
}
