// Stands in for the web servers behind the URL heads (http://localhost/<name>, port 80):
// routes each request to the stand-in that answers it and logs method, path+query and status.
// Any other address gets 404.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace DXWidget.Stubs;

internal sealed record Reply(int Status, string Body = "", string ContentType = "application/json")
{
    public static readonly Reply NotFound = new(404);

    public static Reply Json(JsonNode node) => new(200, node.ToJsonString());
}

internal sealed class HttpStandIn(DataFolder data, string output)
{
    private readonly SolarStandIn solar = new(data);
    private readonly WeatherStandIn weather = new(data);
    private readonly PlaceStandIn places = new(data);
    private readonly ContestStandIn contests = new(data);
    private readonly SupportStandIn support = new(output);

    public async Task RunAsync()
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add("http://+:80/");
        listener.Start();
        Log.Write("http: listening on port 80");
        while (true)
        {
            HttpListenerContext context = await listener.GetContextAsync();
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        string raw = request.RawUrl ?? "/";
        Reply reply;
        try { reply = Route(request, raw.Split('?')[0]); }
        catch (Exception ex) { reply = new Reply(500, ex.Message, "text/plain"); }
        byte[] body = Encoding.UTF8.GetBytes(reply.Body);
        context.Response.StatusCode = reply.Status;
        context.Response.ContentType = reply.ContentType;
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body);
        context.Response.Close();
        Log.Write($"http: {request.HttpMethod} {raw} -> {reply.Status}");
    }

    private Reply Route(HttpListenerRequest request, string path) => path switch
    {
        "/guu" or "/guv" => solar.Series(("guw", "sfi")),
        "/gtx" or "/gvc" => solar.Series(("gvd", "k"), ("gvh", "a")),
        "/gvk" or "/gvl" => solar.Series(("gvm", "sunspots")),
        "/gwf" or "/gwg" => solar.Series(("guw", "xray")),
        "/gvv" => solar.Xml(),
        "/hay" or "/hbe" or "/hbb" => places.ByAddress(path, request.RemoteEndPoint.Address),
        "/gwz" => contests.Upcoming(),
        "/gwu" when request.HttpMethod == "POST" => support.Save(request),
        "/LicenseEndpoint" or "/fnb" or "/LookupString2151" or "/api/v1/account/status" => LicenceStandIn.Refuse(path),
        _ when path.StartsWith("/ForecastUrl", StringComparison.Ordinal) => weather.Forecast(path),
        _ when path.StartsWith("/CurrentUrl", StringComparison.Ordinal) => weather.Current(path),
        _ when path.StartsWith("/hbh", StringComparison.Ordinal) => places.SearchList(path),
        _ when path.StartsWith("/hbm", StringComparison.Ordinal) => places.SearchResults(path),
        // The device-info ping (ClientIdentity.SendDeviceInfoAsync) is only logged.
        _ when path.StartsWith("/hcd", StringComparison.Ordinal) => new Reply(204),
        _ => Reply.NotFound
    };
}
