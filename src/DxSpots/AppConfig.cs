/*
 * Gathers fixed service endpoints and the app's version string in one static class. The version is
 * read once from the assembly's informational version attribute, with any '+' suffix dropped.
 * Failing that, it comes from the three-part assembly version, or else "1.0". The update download
 * address joins a base address to a file name chosen by OS architecture. The checksum address adds
 * ".sha256" to that.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using App.Strings;

namespace DxSpots;

static class AppConfig
{
    public const string AuthorName = "Sample Author";
    /// <summary>
    /// Computed once, when the class is first touched; every later read returns the same string.
    /// </summary>
    public static readonly string Version = LoadDisplayVersion();
    public const string StatsUrl = "https://radio-widget.example/stats.php";
    public const string BugReportUrl = "https://radio-widget.example/widget-windows/bug-report.php";
    public const string LiveSupportUrl = "https://radio-widget.example/api/live-support.php";
    public const string RemoteSupportUrl = "https://radio-widget.example/api/remote-support.php";
    public const string ContactUrl = "https://radio-widget.example/contact.html";
    public const string WebWidgetLoginUrl = "https://radio-widget.example/web-widget/login";
    public const string ProUrl = "https://radio-widget.example/pro/";
    public const string TrialStartUrl = "https://radio-widget.example/pro/api/trial-start.php";
    public const string LicenseVerifyUrl = "https://radio-widget.example/api/license-verify.php";
    public const string LicenseActivateUrl = "https://radio-widget.example/api/license-activate.php";
    public const string HfNoiseUrl = "https://radio-widget.example/api/hf-noise.php";
    public const string HfNoiseAuthUrl = "https://radio-widget.example/api/hf-noise-auth.php";
    public const string HfNoiseRadarUrl = "https://radio-widget.example/hf-noise-radar.html";
    public const string QsoMapUrl = "https://radio-widget.example/qso-map.html";
    public const string ContestsNextUrl = "https://radio-widget.example/contests-next.json";
    public const string WidgetThemeUrl = "https://radio-widget.example/widget-theme.json";
    public const string MacVersionUrl = "https://radio-widget.example/widget-mac/version-mac-widget.php";

    const string MacUpdateBaseUrl = "https://radio-widget.example/widget-mac/";

    /// <summary>
    /// The version check: the escaped client id is appended, and the reply is the latest version.
    /// </summary>
    public static string VersionCheckUrl => MacVersionUrl + "?clientId=";

    /// <summary>
    /// The suffix comes from the string table, so the displayed text can differ from Version alone.
    /// </summary>
    public static string DisplayVersion => Version + StringTable.LookupString932();

    static string LoadDisplayVersion()
    {
        var info = typeof(AppConfig).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Example: an informational version of "2.3.1+abc123" splits at '+' and yields "2.3.1";
        // one with no '+' is kept whole apart from trimmed spaces.
        if (!string.IsNullOrWhiteSpace(info))
            return info.Split('+')[0].Trim();

        return typeof(AppConfig).Assembly.GetName().Version?.ToString(3) ?? "1.0";
    }

    /// <summary>
    /// Only X64 takes the first table name; every other architecture, Arm64 included, gets the
    /// second.
    /// </summary>
    public static string UpdateZipFileName =>
        RuntimeInformation.OSArchitecture == Architecture.X64 ? StringTable.LookupString934() : StringTable.LookupString933();

    public static string UpdateZipUrl => MacUpdateBaseUrl + UpdateZipFileName;
    /// <summary>
    /// The checksum file is found by appending ".sha256" to the full archive address.
    /// </summary>
    public static string UpdateZipSha256Url => UpdateZipUrl + ".sha256";
}
