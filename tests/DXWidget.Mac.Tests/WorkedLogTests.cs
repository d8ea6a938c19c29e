using App.Awards;

namespace DXWidget.Mac.Tests;

public class WorkedLogTests
{
    // ADIF tags named by the log's field keys; records end at the record separator.
    private static string Record(string call, string entity, string band, string mode) =>
        Tag(Constants.ern(), call) + Tag(Constants.ffx(), entity) + Tag(Constants.fki(), band) + Tag(Constants.fdh(), mode) + Constants.fkg() + "\n";

    private static string Tag(string name, string value) => $"<{name}:{value.Length}>{value} ";

    [Fact]
    public void AdifLogGivesWorkedStatisticsAndSurvivesSave()
    {
        var adif = Record("DL1ABC", "Germany", "20m", "SSB") + Record("F5XYZ", "France", "40m", "CW")
            + Record("DL2XYZ", "Germany", "40m", "CW") + Tag(Constants.ffx(), "Italy") + Constants.fkg();

        var stats = LogFile.ParseAdif(adif);

        // The record with no call is skipped.
        Assert.Equal(3, stats.QsoCount);
        Assert.Equal(2, stats.DxccCount);
        Assert.Equal(["20M", "40M"], stats.Worked["GERMANY"].Bands);
        Assert.Equal(["SSB", "CW"], stats.Worked["germany"].Modes);

        LogFile.SaveLog(stats);
        var loaded = LogFile.LoadLog();
        Assert.Equal(3, loaded.QsoCount);
        Assert.Equal(["DL1ABC", "DL2XYZ"], loaded.Worked["GERMANY"].Calls);
    }
}
