/*
 * Runs a connectivity check. FetchAllAsync takes its URL list from BuildEndpoints and probes each
 * URL in turn with ProbeAsync. It returns one FeedResult per endpoint, holding a label and a
 * localized status message. The records at the top carry captured images, contact requests and
 * probe results.
 */
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace App.Awards;

internal sealed record ImageSnapshot(		string Title,		RenderTargetBitmap Bitmap,		int PixelWidth,		int PixelHeight	);

internal sealed record ContactRequest(		string Kind,		string Callsign,		string Email,		string Message,		DisplayLanguage Language,		FileSnapshot Capture	);

/// <summary>
/// Message is already in the display language, and Ok follows the status rule in ProbeAsync.
/// </summary>
internal sealed record FeedResult(string Name, bool Ok, string Message);

internal static class SystemCheck
{
    private const string WeatherUrl = "https://api.open-meteo.com/v1/forecast?latitude=46.52&longitude=6.63&current=weather_code";
    private const string SpaceWeatherUrl = "https://services.swpc.noaa.gov/products/noaa-planetary-k-index.json";

    /// <summary>
    /// The timeout applies to each request separately. With six probes run one after another, the
    /// whole check can take about 36 seconds when every host stalls.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(6);

    public static async Task<List<FeedResult>> FetchAllAsync(DisplayLanguage language)
    {
        // The probes below read this array by position 0 through 5, so reordering entries here
        // changes which label goes with which URL.
        var urls = BuildEndpoints(language);
        string? clientId = ClientIdentity.ClientId;
        var results = new List<FeedResult>();

        // Each probe is awaited before the next one starts, so the results keep the endpoint
        // order.
        results.Add(await ProbeAsync(
            urls[0],
            AppResources.SystemCheckGithubOwnApp + " (" + Uri.EscapeDataString(clientId) + @"/latest) + " + Uri.EscapeDataString(AppConfig.Version),
            language));
        results.Add(await ProbeAsync(
            urls[1],
            AppResources.SystemCheckOpenMeteo,
            language));
        results.Add(await ProbeAsync(
            urls[2],
            AppResources.SystemCheckSunspots,
            language));
        results.Add(await ProbeAsync(
            urls[3],
            AppResources.SystemCheckNominatim,
            language));
        results.Add(await ProbeAsync(
            urls[4],
            AppResources.SystemCheckAprsFi + " (" + Uri.EscapeDataString(clientId) + ")", language));
        results.Add(await ProbeAsync(
            urls[5],
            AppResources.SystemCheckUsgsPathfinder,
            language));

        return results;
    }

	/// <summary>
	/// Only the fourth entry depends on the display language. Every other entry is fixed.
	/// </summary>
	public static string[] BuildEndpoints(DisplayLanguage language) => new[]
    {
        AppConfig.MacVersionUrl,
        WeatherUrl,
        SpaceWeatherUrl,
        language == DisplayLanguage.Fr
            ? "https://geo.api.gouv.fr/communes?nom=bure-les-templiers&champs=codesPostaux&fields=codesPostaux,nom,code,centre&format=json&geometry=centre&limit=1"
            : "https://api.open-meteo.com/v1/search?name=Bure-les-Templiers&count=1&language=en&format=json",
        "https://staplr.space/api/v1/station?callsign=N0CALL",
        "https://geo.fcc.gov/api/census/area?lat=47.869&lon=4.553"
    };

    private static async Task<FeedResult> ProbeAsync(string url, string name, DisplayLanguage language)
    {
        try
        {
            // A new client is created for each probe and disposed when it ends, so the timeout and
            // User-Agent apply to this request only.
            using var http = new HttpClient { Timeout = Timeout };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("DX-Emergency/" + AppConfig.Version);
            using HttpResponseMessage response = await http.GetAsync(url);
            // Any response below 500 counts as reachable. For example, a 404 yields ok, while a
            // 503 yields unavailable.
            bool ok = response.StatusCode >= System.Net.HttpStatusCode.OK && response.StatusCode < System.Net.HttpStatusCode.InternalServerError;
            return new FeedResult(name, ok, ok ? Ok(language) : Unavailable(language));
        }
        catch (TaskCanceledException)
        {
            // A request that runs past Timeout surfaces as TaskCanceledException, so it is
            // reported as timed out rather than as a network failure.
            return new FeedResult(name, false, language == DisplayLanguage.Fr ? "délai dépassé" : "timed out");
        }
        catch (HttpRequestException)
        {
            return new FeedResult(name, false, language == DisplayLanguage.Fr ? "réseau indisponible" : "network unavailable");
        }
        catch
        {
            // Any other exception still produces a failed result instead of escaping
            // FetchAllAsync.
            return new FeedResult(name, false, Unavailable(language));
        }
    }

    private static string Ok(DisplayLanguage language) => language == DisplayLanguage.Fr ? "ok" : "ok";

    private static string Unavailable(DisplayLanguage language) => language == DisplayLanguage.Fr ? "indisponible" : "unavailable";
}
