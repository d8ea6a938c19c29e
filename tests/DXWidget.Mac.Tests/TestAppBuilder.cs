using Avalonia;
using Avalonia.Headless;
using PRIDARIO.DXWidget.Mac;

[assembly: AvaloniaTestApplication(typeof(DXWidget.Mac.Tests.TestAppBuilder))]

namespace DXWidget.Mac.Tests;

/// <summary>
/// The program's own application class on the headless platform, drawing with Skia so that
/// window captures work.
/// </summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<DxWidgetApp>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .WithInterFont();
}
