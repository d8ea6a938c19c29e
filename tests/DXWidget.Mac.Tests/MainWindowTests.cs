using System.Globalization;
using App.Strings;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using PRIDARIO.DXWidget.Mac;

namespace DXWidget.Mac.Tests;

public class MainWindowTests
{
    [AvaloniaFact]
    public void WindowOpensAndShowsTheTime()
    {
        var window = new MainWindow();
        window.Show();

        var clock = window.FindControl<TextBlock>("UtcText")!;
        var shown = DateTime.ParseExact(clock.Text!, StringTable.dew(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        Assert.InRange(DateTime.UtcNow - shown, TimeSpan.Zero, TimeSpan.FromSeconds(5));
        Assert.True(window.IsVisible);
        window.Close();
    }
}
