using System.Globalization;
using App.Strings;

namespace DxSpots;

/// <summary>
/// Activation by code from the options dialog. The code goes through the licence check
/// (LicenseManager) like a pasted licence; the state here follows the licence it leaves stored.
/// </summary>
internal static class AppState
{
    public static bool IsActive { get; private set; }

    public static bool PreviewEnabled { get; private set; }

    /// <summary>Expiry in Unix seconds.</summary>
    public static long ExpiresAt { get; private set; }

    /// <summary>
    /// Throws with the licence check's message when the code does not activate.
    /// </summary>
    public static async Task ActivateAsync(string code, bool preview)
    {
        var result = await Task.Run(() => LicenseManager.SaveLicense(code));
        if (!result.IsActive)
        {
            throw new InvalidOperationException(result.Message);
        }

        PreviewEnabled = preview;
        Apply(result);
    }

    /// <summary>
    /// Reads the state again from the stored licence.
    /// </summary>
    public static async Task RefreshAsync()
    {
        Apply(await LicenseManager.LoadLicenseAsync());
    }

    /// <summary>
    /// Ends the session's state when the window closes.
    /// </summary>
    public static void Reset()
    {
        IsActive = false;
        PreviewEnabled = false;
    }

    private static void Apply(LicenseStatus state)
    {
        IsActive = state.IsActive;
        ExpiresAt = DateTime.TryParseExact(state.ExpirationText, StringTable.LicenseDateFormat(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var expires)
            ? new DateTimeOffset(expires.ToUniversalTime()).ToUnixTimeSeconds()
            : DateTimeOffset.MaxValue.ToUnixTimeSeconds();
    }
}
