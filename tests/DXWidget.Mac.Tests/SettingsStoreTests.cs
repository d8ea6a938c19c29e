/*
 * Saves values through each static settings store and reads them back. The tests cover round
 * trips, values that are stored differently from how they were given, and values that are refused
 * or replaced by a default. Each test calls the stores directly, without any window.
 */
using App.Awards;
using App.Strings;
using Avalonia;
using DxSpots;

namespace DXWidget.Mac.Tests;

public class SettingsStoreTests
{
    [Fact]
    public void FlagAndLevelSurviveSaveAndLoad()
    {
        // The flag reads back as each value just written.
        ConfigFileStore.SaveFlag(true);
        Assert.True(ConfigFileStore.LoadFlag());
        ConfigFileStore.SaveFlag(false);
        Assert.False(ConfigFileStore.LoadFlag());

        ConfigFileStore.SaveLevel(10);
        Assert.Equal(10, ConfigFileStore.LoadLevel());
        // A level outside the offered steps is stored as the default.
        ConfigFileStore.SaveLevel(7);
        // 10 is an accepted level and reads back as 10; 7 is not, so the load gives DefaultLevel.
        Assert.Equal(ConfigFileStore.DefaultLevel, ConfigFileStore.LoadLevel());
    }

    [Fact]
    public void CallsignIsCleanedAndSurvivesSaveAndLoad()
    {
        // Surrounding spaces are trimmed and letters upper-cased, while the slash is kept.
        IdentityStore.SaveIdentity(" dl1abc/p ");
        Assert.Equal("DL1ABC/P", IdentityStore.LoadIdentity());

        // A callsign that cleans to nothing removes the stored one.
        IdentityStore.SaveIdentity(" !? ");
        // Nothing usable remains after " !? ", so the stored callsign is removed and the load
        // gives Constants.Blank().
        Assert.Equal(Constants.Blank(), IdentityStore.LoadIdentity());
    }

    [Fact]
    public void ZoomIsClampedAndResetToFull()
    {
        OpacityStore.SaveZoomPercent(85);
        // 85 percent loads as the factor 0.85, checked to three places. 40 is below the floor and
        // loads as 70, and ResetZoom brings the value back to 100.
        Assert.Equal(0.85, OpacityStore.LoadZoomFactor(), 3);
        OpacityStore.SaveZoomPercent(40);
        Assert.Equal(70, OpacityStore.LoadZoomPercent());
        OpacityStore.ResetZoom();
        Assert.Equal(100, OpacityStore.LoadZoomPercent());
    }

    [Fact]
    public void ColoursSurviveSaveAndLoadAndBadOnesFallBack()
    {
        ColorSettingsStore.SaveColors(new ColorScheme("#12ab34", "not a colour"));
        var loaded = ColorSettingsStore.LoadColors();
        // A valid hex colour comes back upper-cased; the unparsable one loads as the default
        // callsign colour.
        Assert.Equal("#12AB34", loaded.UtcColor);
        Assert.Equal(ColorSettingsStore.Default.CallsignColor, loaded.CallsignColor);
    }

    [Fact]
    public void WindowLayoutSurvivesSaveAndLoad()
    {
        LayoutStore.SaveLayout(new PixelPoint(120, 64), 512, 512, DisplayLanguage.German);
        Assert.True(LayoutStore.LoadLayout(out var layout));
        // Position, size and language come back exactly as saved.
        Assert.Equal(new WindowLayout(120, 64, 512, 512, DisplayLanguage.German), layout);

        // A size that is not positive is not saved, so the earlier layout stays.
        LayoutStore.SaveLayout(new PixelPoint(1, 1), 0, 512, DisplayLanguage.English);
        Assert.True(LayoutStore.LoadLayout(out var kept));
        // The zero width is refused, so X is still 120 from the first save.
        Assert.Equal(120, kept.X);
    }

    [Fact]
    public void DialogPositionIsKeptPerOwner()
    {
        PositionStore.SavePosition("first", new PixelPoint(30, 40));
        Assert.True(PositionStore.LoadPosition("first", out var position));
        Assert.Equal(new PixelPoint(30, 40), position);
        // Positions are kept per owner name; an owner with nothing saved gives false.
        Assert.False(PositionStore.LoadPosition("second", out _));
    }

    [Fact]
    public void ImperialUnitsSurviveSaveAndLoad()
    {
        UnitStore.SaveUnits(Constants.TemperatureFahrenheit(), Constants.DistanceImperial());
        // The imperial temperature and distance units read back as a pair.
        Assert.Equal((Constants.TemperatureFahrenheit(), Constants.DistanceImperial()), UnitStore.LoadUnits());
    }

    [Fact]
    public void EachSizePresetGivesItsOwnScale()
    {
        // The values the size buttons of the window save.
        ThemeStore.SaveTheme(StringTable.fhm());
        // fhm() gives a scale of 0.84, fhl() gives 1.24 and fhn() gives 1.0.
        Assert.Equal(0.84, ThemeStore.LoadThemeScale());
        ThemeStore.SaveTheme(StringTable.fhl());
        Assert.Equal(1.24, ThemeStore.LoadThemeScale());
        ThemeStore.SaveTheme(StringTable.fhn());
        Assert.Equal(1.0, ThemeStore.LoadThemeScale());
    }
}
