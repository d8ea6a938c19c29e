namespace DxSpots;

/// <summary>
/// The result of a licence check: whether it is active, its plan and expiry, and the message to show.
/// </summary>
internal sealed record LicenseStatus(bool IsActive, string Plan, string ExpirationText, string Message);
