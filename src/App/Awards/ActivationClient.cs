/*
 * Reads an activation token from the command-line arguments and redeems it with a server, sending
 * it along with the ClientIdentity values. The returned license is saved only after LicenseManager
 * reports it active. Activate returns null when no usable token is found. Otherwise it returns an
 * ActivationResult, and RedeemToken turns every failure of its blocking HTTP call into a failed
 * result.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using a;

namespace App.Awards;

internal static class ActivationClient
{
	/// <summary>
	/// Returns null rather than a failed result when no valid token is present, so callers can tell
	/// a normal start from a failed activation.
	/// </summary>
	public static ActivationResult? Activate(string[] args)
	{
		string token = FindToken(args);
		if (string.IsNullOrWhiteSpace(token)) return null;
		AppLog.AppendLog(Constants.fmp());
		return RedeemToken(token);
	}

	/// <summary>
	/// The first argument matching any of the three forms decides the outcome, even if its token
	/// then fails validation. A bare flag given as the last argument falls through to the prefix
	/// checks.
	/// </summary>
	private static string FindToken(string[] args)
	{
		for (int i = 0; i < args.Length; i++)
		{
			string argument = args[i].Trim();
			if (argument.Equals(Constants.fmq(), StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) return ValidateToken(args[i + 1]);
			if (argument.StartsWith(Constants.fmr(), StringComparison.OrdinalIgnoreCase)) return ValidateToken(argument.Substring(Constants.fmr().Length));
			if (argument.StartsWith(Constants.fms(), StringComparison.OrdinalIgnoreCase)) return ValidateToken(ExtractTokenFromUri(argument));
		}
		return Constants.ddk();
	}

	private static string ExtractTokenFromUri(string text)
	{
		try
		{
			Uri uri = new(text);
			if (!uri.Scheme.Equals(Constants.fmt(), StringComparison.OrdinalIgnoreCase)) return Constants.ddk();
			// Each pair splits at its first '='; a pair without '=' is a key with no value. The
			// first pair whose key matches either accepted name wins, and its value has fmw()
			// replaced by fmx() before unescaping.
			foreach (string pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
			{
				int i = pair.IndexOf('=', StringComparison.Ordinal);
				string key = i >= 0 ? pair.Substring(0, i) : pair;
				if (key.Equals(Constants.fmu(), StringComparison.OrdinalIgnoreCase) || key.Equals(Constants.fmv(), StringComparison.OrdinalIgnoreCase)) return Uri.UnescapeDataString((i >= 0 ? pair.Substring(i + 1) : Constants.ddk()).Replace(Constants.fmw(), Constants.fmx(), StringComparison.Ordinal));
			}
		}
		catch (Exception e) { ConditionsCache.LogError(e); }
		return Constants.ddk();
	}

	private static string ValidateToken(string token)
	{
		token = token.Trim();
		// Bounds are inclusive, so a 31-character token is rejected and 32 to 160 pass.
		// char.IsLetterOrDigit also accepts non-ASCII letters and digits.
		if (token.Length < 32 || token.Length > 160) return Constants.ddk();
		if (!token.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_')) return Constants.ddk();
		return token;
	}

	private static ActivationResult? RedeemToken(string token)
	{
		try
		{
			using var content = new StringContent(JsonSerializer.Serialize(new
			{
				token = token,
				clientId = ClientIdentity.ClientId,
				legacyClientId = ClientIdentity.LegacyClientId,
				shortClientId = ClientIdentity.ShortClientId,
				shortLegacyClientId = ClientIdentity.ShortLegacyClientId,
				deviceAliases = ClientIdentity.LicenseDeviceAliases,
				trialHardwareHash = ClientIdentity.TrialHardwareHash,
				trialHardwareHashV2 = ClientIdentity.TrialHardwareHashV2,
				trialHardwareProofs = ClientIdentity.TrialHardwareProofs,
				purchaseCode = Constants.fmy(),
				device = Constants.fmz(),
				appVersion = AppConfig.Version
			}), Encoding.UTF8, Constants.fna());
			using HttpResponseMessage response = WebJson.Http.PostAsync(Constants.fnb(), content).GetAwaiter().GetResult();
			using JsonDocument document = JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
			JsonElement root = document.RootElement;
			// The body is parsed whatever the HTTP status. Only the JSON literal true counts as
			// success, so a string "true" or a missing flag is a failure.
			if (!root.TryGetProperty(Constants.did(), out JsonElement success) || success.ValueKind != JsonValueKind.True)
			{
				string message = ReadString(root, Constants.fnc());
				return new ActivationResult(false, string.IsNullOrWhiteSpace(message) ? Constants.fnd() : message);
			}
			string license = ReadString(root, Constants.fne());
			if (string.IsNullOrWhiteSpace(license)) license = ReadString(root, Constants.dho());
			if (string.IsNullOrWhiteSpace(license)) return new ActivationResult(false, Constants.fnf());
			// The license is checked locally before it is saved, so a reply LicenseManager does
			// not accept is never written.
			LicenseStatus verification = LicenseManager.EvaluateLicenseText(license);
			if (!verification.IsActive) return new ActivationResult(false, Constants.fng() + verification.Message + Constants.fnh() + verification.Message);
			LicenseManager.SaveLicense(license);
			return new ActivationResult(true, Constants.fni());
		}
		catch (Exception ex)
		{
			ConditionsCache.LogError(ex);
			return new ActivationResult(false, Constants.fnj());
		}
	}

	/// <summary>
	/// For a string property ToString gives the plain value; for other kinds it gives their JSON
	/// text.
	/// </summary>
	private static string ReadString(JsonElement element, string name)
	{
		return element.TryGetProperty(name, out JsonElement e) && e.ValueKind != JsonValueKind.Null ? e.ToString() : Constants.ddk();
	}
}
