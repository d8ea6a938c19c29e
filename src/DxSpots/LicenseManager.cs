/*
 * Decides whether the stored licence text grants access and keeps the files behind that decision.
 * Reads go from LoadLicenseText into EvaluateLicenseText, which runs local checks in a fixed
 * order: revocation record, format, plan, ECDSA signature, device aliases, hardware scope, expiry.
 * SaveLicense and LoadLicenseAsync also post the licence to the licence endpoint through
 * ActivateLicenseWithServer. That call can record a revocation, store the server time, or write a
 * bootstrap marker holding the licence's SHA-256 fingerprint. With that marker, a licence whose
 * device aliases don't match still counts as active on this machine once the server has accepted
 * it.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using App.Strings;
using Core;

namespace DxSpots;

internal static class LicenseManager
{
    /// <summary>
    /// Primary licence file. SaveLicense writes it only with the canonical text of an active
    /// licence.
    /// </summary>
    private static readonly string LicenseFile = Path.Combine(AppPaths.DataDirectory, StringTable.LicenseFileName());
    /// <summary>
    /// Fallback that LoadLicenseText reads when the primary file is absent. SaveLicense only ever
    /// deletes it.
    /// </summary>
    private static readonly string LastLicenseFile = Path.Combine(AppPaths.DataDirectory, StringTable.LastLicenseFileName());
    /// <summary>
    /// Holds the fingerprint of the licence the server last accepted.
    /// BootstrapEvaluateIfCurrentUser compares against it, and SaveRevokedLicense deletes it.
    /// </summary>
    private static readonly string BootstrapMarkerFile = Path.Combine(AppPaths.DataDirectory, StringTable.ActivationMarkerFileName());
    /// <summary>
    /// JSON record of one revoked licence, keyed by fingerprint. A new revocation overwrites the
    /// previous record.
    /// </summary>
    private static readonly string RevokedLicenseFile = Path.Combine(AppPaths.DataDirectory, StringTable.RevokedLicenseFileName());

    public static bool HasActiveLicense()
    {
        return ReadCurrentLicense().IsActive;
    }

    /// <summary>
    /// True only for an active lifetime plan with no expiry, both compared ignoring case. Any other
    /// active plan returns false.
    /// </summary>
    public static bool HasUnlimitedPlan()
    {
        var result = ReadCurrentLicense();
        return result.IsActive
            && result.Plan.Equals(StringTable.LifetimePlan(), StringComparison.OrdinalIgnoreCase)
            && result.ExpirationText.Equals(StringTable.NoExpiration(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the trimmed primary file, else the trimmed fallback, else the empty text. A read
    /// error is logged and also yields empty text, so callers treat it the same as having no
    /// licence.
    /// </summary>
    public static string LoadLicenseText()
    {
        try
        {
            if (File.Exists(LicenseFile))
            {
                return File.ReadAllText(LicenseFile).Trim();
            }

            if (File.Exists(LastLicenseFile))
            {
                return File.ReadAllText(LastLicenseFile).Trim();
            }

            return StringTable.EmptyText();
        }
        catch (Exception exception)
        {
            ErrorLog.LogError(exception);
            return StringTable.EmptyText();
        }
    }

    /// <summary>
    /// Purely local evaluation of whatever LoadLicenseText finds; no server call is made.
    /// </summary>
    public static LicenseStatus ReadCurrentLicense()
    {
        return EvaluateLicenseText(LoadLicenseText());
    }

    public static LicenseStatus SaveLicense(string licenseText)
    {
        // The local result is computed first, so that a failed or unreachable server call falls
        // back to it.
        var cached = EvaluateLicenseText(licenseText);
        var result = !string.IsNullOrWhiteSpace(licenseText)
            ? ActivateLicenseWithServer(licenseText, cached)
            : cached;

        try
        {
            Directory.CreateDirectory(AppPaths.DataDirectory);

            // Empty input means removal: both licence files are deleted, while the revocation
            // record and bootstrap marker are left as they are.
            if (string.IsNullOrWhiteSpace(licenseText))
            {
                if (File.Exists(LicenseFile)) File.Delete(LicenseFile);
                if (File.Exists(LastLicenseFile)) File.Delete(LastLicenseFile);
                return new LicenseStatus(false, StringTable.NoPlan(), StringTable.MissingValue(), StringTable.LicenseRemovedMessage());
            }

            // Only an active result is written to disk. An inactive result is returned with the
            // old file left in place, so a rejected key does not replace a stored one.
            if (result.IsActive)
            {
                var canonicalLicense = CanonicalLicenseText(licenseText);
                File.WriteAllText(LicenseFile, canonicalLicense);
                // The usage report is started without being awaited; Telemetry logs its own
                // failures.
                _ = Telemetry.ReportUsageAsync(canonicalLicense);
            }
        }
        catch (Exception exception)
        {
            // A file error replaces whatever status the server returned with a save-failed status.
            ErrorLog.LogError(exception);
            return new LicenseStatus(false, StringTable.NoPlan(), StringTable.MissingValue(), StringTable.LicenseSaveFailedMessage());
        }

        return result;
    }

    public static string GetLicenseStatusText(DisplayLanguage mode)
    {
        return GetLicenseStatusText(ReadCurrentLicense(), mode);
    }

    /// <summary>
    /// The default DisplayLanguage selects the short texts; any other value selects the long ones.
    /// </summary>
    public static string GetLicenseStatusText(LicenseStatus status, DisplayLanguage mode)
    {
        if (!status.IsActive)
        {
            return mode != default(DisplayLanguage)
                ? StringTable.InactiveLicenseText()
                : StringTable.InactiveLicenseShortText();
        }

        if (status.Plan.Equals(StringTable.LifetimePlan(), StringComparison.OrdinalIgnoreCase)
            && status.ExpirationText.Equals(StringTable.NoExpiration(), StringComparison.OrdinalIgnoreCase))
        {
            return mode != default(DisplayLanguage)
                ? StringTable.LifetimeLicenseText()
                : StringTable.LifetimeLicenseShortText();
        }

        // An active plan that is not standard, for example a lifetime plan with a dated expiry, is
        // labelled with the lifetime plan name followed by its expiry text.
        var planName = status.Plan.Equals(StringTable.StandardPlan(), StringComparison.OrdinalIgnoreCase)
            ? (mode == default(DisplayLanguage) ? StringTable.StandardPlanDisplayName() : StringTable.StandardPlan())
            : StringTable.LifetimePlan();
        return planName + StringTable.ExpirationPrefix() + status.ExpirationText;
    }

    /// <summary>
    /// Any exception is turned into a check-failed status instead of propagating, including a
    /// malformed Base64 signature thrown from VerifySignature.
    /// </summary>
    internal static LicenseStatus EvaluateLicenseText(string licenseText)
    {
        try
        {
            var license = CanonicalLicenseText(licenseText);
            if (string.IsNullOrWhiteSpace(license))
            {
                return new LicenseStatus(false, StringTable.NoPlan(), StringTable.MissingValue(), StringTable.LicenseMissingMessage());
            }

            // Revocation is checked on the whole canonical text before any parsing. A revoked
            // licence is therefore refused even if every later check would pass.
            if (IsRevokedLicense(license))
            {
                return new LicenseStatus(false, StringTable.NoPlan(), StringTable.MissingValue(), StringTable.LicenseRevokedMessage());
            }

            // The last separator is used, so the payload may itself contain the separator and the
            // signature is whatever follows the final one.
            var licensePayloadSeparator = license.LastIndexOf(StringTable.SignatureSeparator(), StringComparison.Ordinal);
            if (licensePayloadSeparator < 0)
            {
                return new LicenseStatus(false, StringTable.NoPlan(), StringTable.MissingValue(), StringTable.InvalidFormatMessage());
            }

            var payload = license.Substring(0, licensePayloadSeparator);
            var signature = license.Substring(licensePayloadSeparator + StringTable.SignatureSeparator().Length);
            var data = ParseLicenseData(payload);

            if (!data.TryGetValue(StringTable.PlanKey(), out var rawPlan))
            {
                return new LicenseStatus(false, StringTable.NoPlan(), StringTable.MissingValue(), StringTable.MissingFieldMessage());
            }

            // The plan is uppercased so it can be compared exactly with the table entries; the
            // returned status carries this uppercased form.
            var readablePlan = rawPlan.ToUpperInvariant();
            var isKnownPlan = readablePlan == StringTable.StandardPlan() || readablePlan == StringTable.LifetimePlan();
            if (!isKnownPlan)
            {
                return new LicenseStatus(false, readablePlan, StringTable.MissingValue(), StringTable.UnknownPlanMessage());
            }

            // The signature covers the raw payload text exactly as split off, not the parsed
            // fields. Any change to spacing or field order invalidates it.
            if (!VerifySignature(payload, signature))
            {
                return new LicenseStatus(false, readablePlan, StringTable.MissingValue(), StringTable.InvalidSignatureMessage());
            }

            // A device mismatch is forgiven only when the bootstrap marker holds this licence's
            // fingerprint. The hardware scope is then not checked, because the bootstrap result is
            // returned first.
            if (!VerifyIdentity(data))
            {
                var bootstrap = BootstrapEvaluateIfCurrentUser(license, readablePlan, data);
                if (bootstrap != null)
                {
                    return bootstrap;
                }

                return new LicenseStatus(false, readablePlan, StringTable.MissingValue(), StringTable.DeviceMismatchMessage());
            }

            if (!VerifyHardware(data))
            {
                return new LicenseStatus(false, readablePlan, StringTable.MissingValue(), StringTable.HardwareMismatchMessage());
            }

            // A licence with no expiry field is treated as never expiring.
            var readableExpiration = data.TryGetValue(StringTable.ExpiresKey(), out var rawExpiration) ? rawExpiration.ToUpperInvariant() : StringTable.NoExpiration();
            if (LooksExpired(readableExpiration))
            {
                return new LicenseStatus(false, readablePlan, readableExpiration, StringTable.ExpiredMessage());
            }

            return new LicenseStatus(true, readablePlan, readableExpiration, StringTable.LicenseValidMessage());
        }
        catch (Exception exception)
        {
            ErrorLog.LogError(exception);
            return new LicenseStatus(false, StringTable.NoPlan(), StringTable.MissingValue(), StringTable.LicenseCheckFailedMessage());
        }
    }

    /// <summary>
    /// Posts the licence and the client identifiers synchronously, blocking the calling thread, and
    /// reduces the reply to a status. A transport error, an unparsable body, a non-success code or
    /// a reply without ok set to true each return the cached local status unchanged.
    /// </summary>
    private static LicenseStatus ActivateLicenseWithServer(string licenseText, LicenseStatus cached)
    {
        try
        {
            var normalizedLicense = CanonicalLicenseText(licenseText);
            var fingerprint = FingerprintLicense(normalizedLicense);

            using var body = new StringContent(JsonSerializer.Serialize(new
            {
                licenseText = normalizedLicense,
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
                installedVersion = AppConfig.Version
            }), Encoding.UTF8, StringTable.JsonMediaType());

            using var response = ApiHost.Http.PostAsync(StringTable.LicenseEndpoint(), body).GetAwaiter().GetResult();
            using var serverDocument = JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            var server = serverDocument.RootElement;

            // The server time is anchored before any other check, so that TrustedClock-based expiry uses
            // it even when the rest of the reply fails.
            if (server.TryGetProperty(StringTable.ServerTimeProperty(), out var serverTime) && DateTime.TryParse(serverTime.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsedServerTime))
            {
                TrustedClock.SaveTrustedTime(parsedServerTime);
            }

            // Revocation is honoured before the status code is checked, so it takes effect even on
            // an error reply. It is saved to disk so that later local checks refuse the licence
            // without a server call.
            if (server.TryGetProperty(StringTable.RevokedProperty(), out var revokedProperty) && revokedProperty.ValueKind == JsonValueKind.True)
            {
                var message = server.TryGetProperty(StringTable.MessageProperty(), out var revokedMessage) ? revokedMessage.ToString() : StringTable.LicenseRevokedMessage();
                SaveRevokedLicense(normalizedLicense, message);
                return new LicenseStatus(false, StringTable.NoPlan(), StringTable.MissingValue(), StringTable.LicenseRevokedMessage());
            }

            if (!response.IsSuccessStatusCode)
            {
                return cached;
            }

            if (!server.TryGetProperty(StringTable.OkProperty(), out var okProperty) || okProperty.ValueKind != JsonValueKind.True)
            {
                return cached;
            }

            // A missing or blank plan or expiry falls back to lifetime and no expiry. The server's
            // values are used as sent, without the uppercasing applied in local evaluation.
            var serverPlan = server.TryGetProperty(StringTable.PlanProperty(), out var planProperty) ? planProperty.ToString() : StringTable.LifetimePlan();
            var serverExpiration = server.TryGetProperty(StringTable.ExpiresProperty(), out var expiresProperty) ? expiresProperty.ToString() : StringTable.NoExpiration();
            Directory.CreateDirectory(AppPaths.DataDirectory);
            // On success, a revocation recorded for this licence is cleared and the marker is
            // written. The licence then keeps passing locally even when its device aliases don't
            // match.
            ClearRevokedLicense(normalizedLicense);
            File.WriteAllText(BootstrapMarkerFile, fingerprint);
            return new LicenseStatus(true, string.IsNullOrWhiteSpace(serverPlan) ? StringTable.LifetimePlan() : serverPlan, string.IsNullOrWhiteSpace(serverExpiration) ? StringTable.NoExpiration() : serverExpiration, StringTable.LicenseActivatedMessage());
        }
        catch (Exception exception)
        {
            ErrorLog.LogError(exception);
            return cached;
        }
    }

    /// <summary>
    /// Runs on the thread pool because the server call blocks. An empty stored licence is not sent.
    /// Otherwise the server result is returned, but the licence file itself is not rewritten here.
    /// </summary>
    public static Task<LicenseStatus> LoadLicenseAsync()
    {
        return Task.Run(() =>
        {
            var stored = LoadLicenseText();
            var cached = EvaluateLicenseText(stored);

            if (string.IsNullOrWhiteSpace(stored))
            {
                return cached;
            }

            return ActivateLicenseWithServer(stored, cached);
        });
    }

    /// <summary>
    /// Trims the text and removes three fixed substrings using ordinal matching. Evaluation,
    /// fingerprinting and saving all use this form, so texts that differ only by these substrings
    /// or by outer whitespace share one fingerprint.
    /// </summary>
    private static string CanonicalLicenseText(string licenseText)
    {
        return licenseText.Trim().Replace(StringTable.FirstStrippedText(), StringTable.EmptyText(), StringComparison.Ordinal).Replace(StringTable.SecondStrippedText(), StringTable.EmptyText(), StringComparison.Ordinal).Replace(StringTable.ThirdStrippedText(), StringTable.EmptyText(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Hashes the UTF-8 bytes with SHA-256 and returns 64 lowercase hex characters. The comparisons
    /// elsewhere ignore case in any event.
    /// </summary>
    private static string FingerprintLicense(string text)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    /// <summary>
    /// True only when the file parses, its active flag is the JSON literal true, and its
    /// fingerprint equals this licence's. Any read or parse error counts as not revoked.
    /// </summary>
    private static bool IsRevokedLicense(string license)
    {
        try
        {
            if (!File.Exists(RevokedLicenseFile))
            {
                return false;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(RevokedLicenseFile));
            var root = document.RootElement;
            return root.TryGetProperty(StringTable.ActiveProperty(), out var active)
                && active.ValueKind == JsonValueKind.True
                && root.TryGetProperty(StringTable.FingerprintProperty(), out var fingerprint)
                && fingerprint.GetString() is { } storedFingerprint
                && storedFingerprint.Equals(FingerprintLicense(license), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns whether this call newly revoked the licence. Deleting the marker stops
    /// BootstrapEvaluateIfCurrentUser from letting the licence past a device mismatch.
    /// </summary>
    private static bool SaveRevokedLicense(string license, string message)
    {
        var wasRevoked = IsRevokedLicense(license);

        try
        {
            Directory.CreateDirectory(AppPaths.DataDirectory);
            var payload = new Dictionary<string, object>
            {
                [StringTable.ActiveProperty()] = true,
                [StringTable.FingerprintProperty()] = FingerprintLicense(license),
                ["message"] = message,
                ["savedAt"] = DateTimeOffset.UtcNow.ToString(StringTable.RoundTripFormat(), CultureInfo.InvariantCulture)
            };
            File.WriteAllText(RevokedLicenseFile, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));

            if (File.Exists(BootstrapMarkerFile))
            {
                File.Delete(BootstrapMarkerFile);
            }
        }
        catch (Exception exception)
        {
            ErrorLog.LogError(exception);
        }

        return !wasRevoked;
    }

    /// <summary>
    /// Deletes the record only when it names this licence, so a revocation recorded for a different
    /// licence is kept.
    /// </summary>
    private static void ClearRevokedLicense(string license)
    {
        try
        {
            if (IsRevokedLicense(license) && File.Exists(RevokedLicenseFile))
            {
                File.Delete(RevokedLicenseFile);
            }
        }
        catch (Exception exception)
        {
            ErrorLog.LogError(exception);
        }
    }

    /// <summary>
    /// Returns null when there is no marker, the marker holds another fingerprint, or reading
    /// fails; the caller then reports a device mismatch. Otherwise only expiry is checked.
    /// </summary>
    private static LicenseStatus? BootstrapEvaluateIfCurrentUser(string license, string plan, IReadOnlyDictionary<string, string> data)
    {
        try
        {
            if (!File.Exists(BootstrapMarkerFile))
            {
                return null;
            }

            var marker = File.ReadAllText(BootstrapMarkerFile).Trim();
            if (!marker.Equals(FingerprintLicense(license), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var expiration = data.TryGetValue(StringTable.ExpiresKey(), out var rawExpiration) ? rawExpiration.ToUpperInvariant() : StringTable.NoExpiration();
            if (LooksExpired(expiration))
            {
                return new LicenseStatus(false, plan, expiration, StringTable.ExpiredMessage());
            }

            return new LicenseStatus(true, plan, expiration, StringTable.LicenseActivatedMessage());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Example: "A=1|b = x|junk|=y" yields A→"1" and B→"x". "junk" has no '=' and "=y" has an empty
    /// key, so both are skipped. A value may contain '=' because only the first one splits. A
    /// repeated key keeps its last value.
    /// </summary>
    private static Dictionary<string, string> ParseLicenseData(string payload)
    {
        var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in payload.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var separator = field.IndexOf('=', StringComparison.Ordinal);
            if (separator > 0)
            {
                data[field[..separator].Trim().ToUpperInvariant()] = field[(separator + 1)..].Trim();
            }
        }

        return data;
    }

    /// <summary>
    /// Gathers aliases from both the current and the legacy key. A licence with neither key fails;
    /// otherwise one alias matching any of this client's aliases, ignoring case, is enough.
    /// </summary>
    private static bool VerifyIdentity(IReadOnlyDictionary<string, string> data)
    {
        var aliases = new List<string>();
        if (data.TryGetValue(StringTable.DeviceAliasesKey(), out var rawDeviceAliases))
        {
            aliases.AddRange(SplitAliases(rawDeviceAliases));
        }

        if (data.TryGetValue(StringTable.LegacyDeviceAliasesKey(), out var rawLegacyAliases))
        {
            aliases.AddRange(SplitAliases(rawLegacyAliases));
        }

        return aliases.Count > 0 && aliases.Any(LicenseDeviceAliasMatches);
    }

    private static IEnumerable<string> SplitAliases(string value)
    {
        // The count of 59 caps the number of pieces, so any text beyond the last split stays
        // joined in the final piece.
        return value.Split(',', 59, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(alias => !string.IsNullOrWhiteSpace(alias));
    }

    private static bool LicenseDeviceAliasMatches(string value)
    {
        return ClientInfo.LicenseDeviceAliases.Any(alias => value.Equals(alias, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A missing or blank scope passes. Otherwise the scope must equal one of five recognised
    /// names, and only the name is compared here.
    /// </summary>
    private static bool VerifyHardware(IReadOnlyDictionary<string, string> data)
    {
        if (!data.TryGetValue(StringTable.HardwareScopeKey(), out var scope) || string.IsNullOrWhiteSpace(scope))
        {
            return true;
        }

        return scope.Equals(StringTable.HardwareScopeDeviceIdentity(), StringComparison.OrdinalIgnoreCase)
            || scope.Equals(StringTable.HardwareScopeFingerprintV3(), StringComparison.OrdinalIgnoreCase)
            || scope.Equals(StringTable.HardwareScopeFingerprintV2(), StringComparison.OrdinalIgnoreCase)
            || scope.Equals(StringTable.HardwareScopeMachineGuid(), StringComparison.OrdinalIgnoreCase)
            || scope.Equals(StringTable.HardwareScopeIoreg(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// No-expiry never expires, and text that fails to parse in the licence date format counts as
    /// expired. Dates are compared by day against TrustedClock, so a licence stays valid through
    /// its expiry day and fails from the next day.
    /// </summary>
    private static bool LooksExpired(string expirationText)
    {
        if (expirationText.Equals(StringTable.NoExpiration(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return !DateTime.TryParseExact(expirationText, StringTable.LicenseDateFormat(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var expirationDate) || TrustedClock.UtcToday > expirationDate.Date;
    }

    /// <summary>
    /// Checks an ECDSA signature over SHA-256 in DER form against the embedded public key.
    /// </summary>
    private static bool VerifySignature(string payload, string signature)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(StringTable.LicensePublicKeyPem());
        var payloadBytes = Encoding.UTF8.GetBytes(payload);
        var signatureBytes = Convert.FromBase64String(signature);
        return key.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }
}
