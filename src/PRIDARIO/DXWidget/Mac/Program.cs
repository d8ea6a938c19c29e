using App.Awards;
using Avalonia;

namespace PRIDARIO.DXWidget.Mac;

internal static class Program
{
    /// <summary>
    /// An activation token on the command line is redeemed before the window opens; the outcome
    /// (the reason on a refusal) goes to the log.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        if (ActivationClient.Activate(args) is { } activation)
        {
            AppLog.AppendLog(activation.Message);
        }

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<DxWidgetApp>().UsePlatformDetect().WithInterFont().LogToTrace();
}
