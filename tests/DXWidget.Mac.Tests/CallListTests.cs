using App.Awards;
using DxSpots;

namespace DXWidget.Mac.Tests;

public class CallListTests
{
    [Fact]
    public void BlockedCallsAreNormalizedListedAndRemoved()
    {
        CallList.DeleteFile();
        CallList.AddCall(" dl1abc ");
        CallList.AddCall("DL1ABC");
        CallList.AddCall("f5-xyz");

        Assert.Single(CallList.LoadCalls(), "DL1ABC");
        Assert.True(CallList.IsListed("f5xyz"));

        CallList.RemoveCall("dl1abc");
        Assert.False(CallList.IsListed("DL1ABC"));
        Assert.True(CallList.IsListed("F5XYZ"));
        CallList.DeleteFile();
        Assert.False(CallList.IsListed("F5XYZ"));
    }

    [Fact]
    public void DailyLimitFollowsTheStoredLevel()
    {
        // Level 0 means no limit; a blank call is never below it.
        ConfigFileStore.SaveLevel(0);
        DailyCallLimiter.RecordAttempt("DL1ABC");
        Assert.True(DailyCallLimiter.IsBelowDailyLimit("dl1abc"));
        Assert.False(DailyCallLimiter.IsBelowDailyLimit("  "));

        // The counts of the day add up: a second attempt reaches a level of 2, for that call only.
        ConfigFileStore.SaveLevel(2);
        DailyCallLimiter.RecordAttempt("DL1ABC");
        Assert.False(DailyCallLimiter.IsBelowDailyLimit("DL1ABC"));
        Assert.True(DailyCallLimiter.IsBelowDailyLimit("F5XYZ"));
        ConfigFileStore.SaveLevel(0);
    }
}
