// Stands in for the DX cluster sites of the spot feed (SpotFeed, ports 7300, 7001, 7000): greets,
// reads the login line, sends the spot lines given so far (--spots file, read again at each session,
// then the lines typed on standard input), relays each further typed line, and keeps the connection
// until the client closes it.
using System.Net.Sockets;
using System.Text;

namespace DXWidget.Stubs;

internal sealed class ClusterStandIn(string? spotFile)
{
    private static readonly int[] Ports = [7300, 7001, 7000];
    private readonly List<string> lines = [];
    private readonly List<StreamWriter> clients = [];

    public Task RunAsync() => Task.WhenAll(Ports.Select(ListenAsync));

    public async Task RelayAsync(TextReader input)
    {
        while (await input.ReadLineAsync() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;
            lock (clients)
            {
                lines.Add(line);
                foreach (StreamWriter client in clients)
                    try { client.WriteLine(line); } catch (IOException) { }
            }
            Log.Write($"cluster: relayed {line}");
        }
    }

    private async Task ListenAsync(int port)
    {
        TcpListener listener = TcpListener.Create(port);
        listener.Start();
        Log.Write($"cluster: listening on port {port}");
        while (true)
            _ = ServeAsync(await listener.AcceptTcpClientAsync(), port);
    }

    private async Task ServeAsync(TcpClient client, int port)
    {
        using (client)
        {
            NetworkStream stream = client.GetStream();
            stream.WriteTimeout = 2000;
            var reader = new StreamReader(stream, Encoding.ASCII);
            var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            try
            {
                await writer.WriteLineAsync("login:");
                Log.Write($"cluster {port}: login {await reader.ReadLineAsync()}");
                lock (clients)
                {
                    string[] spots = [.. (spotFile is null ? [] : File.ReadAllLines(spotFile)).Where(line => !string.IsNullOrWhiteSpace(line)), .. lines];
                    foreach (string line in spots)
                        writer.WriteLine(line);
                    clients.Add(writer);
                    Log.Write($"cluster {port}: sent {spots.Length} spot lines");
                }
                while (await reader.ReadLineAsync() is not null) { }
            }
            catch (IOException) { }
            finally
            {
                lock (clients)
                    clients.Remove(writer);
            }
            Log.Write($"cluster {port}: closed");
        }
    }
}
