using App.Awards;
using Avalonia;

namespace PRIDARIO.DXWidget.Mac;

internal static class Program
{
    /// <summary>
    /// An activation token on the command line is redeemed before the window opens.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        ActivationClient.Activate(args);
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<DxWidgetApp>().UsePlatformDetect().WithInterFont().LogToTrace();
}
