using System.Diagnostics;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using PRIDARIO.DXWidget.Mac;

namespace DXWidget.Mac.Tests;

/// <summary>Runs a window's places and finds and clicks the controls of the screens they open.</summary>
internal static class Screen
{
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

    /// <summary>Runs a member of the window (or, given the window type, a static one) by name.</summary>
    public static object? Run(object target, string member, params object?[] arguments) =>
        typeof(MainWindow).GetMethods(Members).Single(method => method.Name == member && method.GetParameters().Length == arguments.Length)
            .Invoke(target is Type ? null : target, arguments);

    public static void WaitUntil(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed > TimeSpan.FromSeconds(20))
            {
                throw new TimeoutException("the screen did not change");
            }
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
    }

    /// <summary>Waits for a window of the owner with this title, other than those given.</summary>
    public static Window WaitForWindow(MainWindow owner, string title, params Window[] except)
    {
        Window? found = null;
        WaitUntil(() => (found = owner.OwnedWindows.Except(except).FirstOrDefault(window => window.Title == title)) != null);
        return found!;
    }

    /// <summary>Waits for the first window the owner opens.</summary>
    public static Window WaitForDialog(MainWindow owner)
    {
        WaitUntil(() => owner.OwnedWindows.Count > 0);
        return owner.OwnedWindows[0];
    }

    public static IEnumerable<T> Find<T>(Window window) => window.GetLogicalDescendants().OfType<T>();

    public static void Click(Window window, string label)
    {
        Find<Button>(window).Single(button => button.Content as string == label).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }
}
