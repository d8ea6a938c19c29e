using System.Diagnostics;
using DXWidget.Stubs;

namespace DXWidget.Mac.Tests;

/// <summary>
/// The stand-ins of stubs/, started once in this process: the web services on port 80 answering
/// from a data folder the tests write, and the DX cluster on its site ports, which the program
/// reaches through DX_CLUSTER_HOST.
/// </summary>
internal static class StandIns
{
    public static readonly string DataFolder = Directory.CreateTempSubdirectory("dxwidget-data-").FullName;

    public static readonly string Received = Directory.CreateTempSubdirectory("dxwidget-received-").FullName;

    private static readonly Lazy<ClusterStandIn> Cluster = new(() =>
    {
        Environment.SetEnvironmentVariable("DX_CLUSTER_HOST", "localhost");
        var cluster = new ClusterStandIn(null);
        // Started on the thread pool, so they never wait for a test's UI thread.
        _ = Task.Run(cluster.RunAsync);
        _ = Task.Run(new HttpStandIn(new DataFolder(DataFolder), Received).RunAsync);
        Thread.Sleep(300);
        return cluster;
    });

    public static void Start() => _ = Cluster.Value;

    /// <summary>Hands spot lines to the cluster, as lines typed on its input are.</summary>
    public static void SendSpots(params string[] lines)
    {
        Cluster.Value.RelayAsync(new StringReader(string.Join("\n", lines))).GetAwaiter().GetResult();
    }

    public static void WriteData(string name, string json) => File.WriteAllText(Path.Combine(DataFolder, name), json);
}

/// <summary>
/// The requests the stand-ins answer while it lives: each is logged to the console as
/// "http: METHOD path -> status".
/// </summary>
internal sealed class StandInRequests : IDisposable
{
    private readonly TextWriter original = Console.Out;
    private readonly StringWriter log = new();
    private readonly TextWriter writer;

    public StandInRequests()
    {
        StandIns.Start();
        writer = TextWriter.Synchronized(log);
        Console.SetOut(writer);
    }

    /// <summary>
    /// Whether a request containing this text was answered. The stand-in logs a request just after
    /// answering it, so this waits a little for the line.
    /// </summary>
    public bool Saw(string request, double seconds = 2)
    {
        var watch = Stopwatch.StartNew();
        do
        {
            lock (writer)
            {
                if (log.ToString().Split('\n').Any(line => line.Contains("http: ") && line.Contains(request)))
                {
                    return true;
                }
            }
            Thread.Sleep(20);
        }
        while (watch.Elapsed < TimeSpan.FromSeconds(seconds));
        return false;
    }

    public void Dispose() => Console.SetOut(original);
}
