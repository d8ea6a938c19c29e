/*
 * Posts a usage report for a licence to the licence endpoint. It sends the same identifiers as
 * activation, plus a usage flag and an event name.
 */
using System.Text;
using System.Text.Json;
using App.Strings;

namespace DxSpots;

internal static class Telemetry
{
    /// <summary>
    /// Empty licence text sends nothing. The reply is never inspected, and any failure is logged
    /// instead of thrown, so callers can start the task without awaiting it.
    /// </summary>
    public static async Task ReportUsageAsync(string licenseText)
    {
        if (string.IsNullOrWhiteSpace(licenseText))
        {
            return;
        }

        try
        {
            var json = JsonSerializer.Serialize(new
            {
                licenseText,
                clientId = ClientInfo.ClientId,
                legacyClientId = ClientInfo.LegacyClientId,
                shortClientId = ClientInfo.ShortClientId,
                shortLegacyClientId = ClientInfo.ShortLegacyClientId,
                deviceAliases = ClientInfo.LicenseDeviceAliases,
                trialHardwareHash = ClientInfo.TrialHardwareHash,
                trialHardwareHashV2 = ClientInfo.TrialHardwareHashV2,
                trialHardwareProofs = ClientInfo.TrialHardwareProofs,
                installedApp = StringTable.AppName(),
                installedPlatform = StringTable.PlatformName(),
                installedVersion = AppConfig.Version,
                usageReport = true,
                usageEvent = StringTable.UsageEventName()
            });

            using var body = new StringContent(json, Encoding.UTF8, StringTable.JsonMediaType());
            using var response = await ApiHost.Http.PostAsync(StringTable.LicenseEndpoint(), body);
        }
        catch (Exception exception)
        {
            ErrorLog.LogError(exception);
        }
    }
}
