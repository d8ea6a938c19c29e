// Starts the stand-ins for the outside servers: the web services on port 80 (HttpStandIn) and the
// DX cluster sites (ClusterStandIn). Options: --data DIR (data files), --spots FILE (spot lines),
// --out DIR (received support reports, default "received"). Lines typed on standard input go to
// the cluster as further spot lines.
using System.Text.Json.Nodes;

namespace DXWidget.Stubs;

internal static class Program
{
    private static async Task Main(string[] args)
    {
        var cluster = new ClusterStandIn(Option(args, "--spots"));
        var http = new HttpStandIn(new DataFolder(Option(args, "--data")), Option(args, "--out") ?? "received");
        await Task.WhenAll(http.RunAsync(), cluster.RunAsync(), cluster.RelayAsync(Console.In));
    }

    private static string? Option(string[] args, string name) =>
        Array.IndexOf(args, name) is int index and >= 0 && index + 1 < args.Length ? args[index + 1] : null;
}

internal static class Log
{
    public static void Write(string text) => Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss} {text}");
}

/// <summary>The data files, read again at every request; a missing folder or file gives null (404).</summary>
internal sealed class DataFolder(string? path)
{
    public JsonNode? Read(string name) =>
        path is not null && File.Exists(Path.Combine(path, name)) ? JsonNode.Parse(File.ReadAllText(Path.Combine(path, name))) : null;
}
