/*
 * Builds the identifiers this client reports: a client ID persisted in a primary and a backup
 * file, and SHA-256 hashes of machine tokens. The tokens come from the machine name, MAC addresses
 * and values parsed from external command output. They are gathered once per process through the
 * two Lazy fields, and HardwareTokens includes every proof token. The hash properties fall back in
 * a chain (V2 on TrialHardwareHash and TrialDeviceHash, TrialHardwareHash on TrialDeviceHash,
 * TrialDeviceHash on ClientId), so each still yields a hash when no tokens are found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using a;

namespace App.Awards;

internal static class ClientIdentity
{
	/// <summary>
	/// Each access runs GetOrCreateClientId and reads the files again. ShortClientId keeps the
	/// first 12 characters.
	/// </summary>
	public static string ClientId => GetOrCreateClientId();
	public static string ShortClientId => ClientId.Length > 12 ? ClientId.Substring(0, 12) : ClientId;
	public static string LegacyClientId => ClientId;
	public static string ShortLegacyClientId => ShortClientId;

	public static string TrialDeviceHash => ComputeTrialDeviceHash();
	public static string TrialHardwareHash => ComputeTrialHardwareHash();
	public static string TrialHardwareHashV2 => ComputeTrialHardwareHashV2();
	public static string[] TrialHardwareProofs => ComputeTrialHardwareProofs();
	/// <summary>
	/// Blank values and case-insensitive duplicates are dropped, so a ClientId of 12 or fewer
	/// characters gives a single entry.
	/// </summary>
	public static string[] LicenseDeviceAliases => new[] { ClientId, ShortClientId, LegacyClientId, ShortLegacyClientId }
		.Where(x => !string.IsNullOrWhiteSpace(x))
		.Distinct(StringComparer.OrdinalIgnoreCase)
		.ToArray();

	private static readonly string ClientIdPath = Path.Combine(AppLog.LogFolder, Constants.fml());
	private static readonly string BackupClientIdPath = Path.Combine(Path.GetDirectoryName(AppLog.LogFolder) ?? AppLog.LogFolder, Constants.fmm());
	/// <summary>
	/// Defers the external commands until first use and caches their tokens for the life of the
	/// process.
	/// </summary>
	private static readonly Lazy<string[]> ProofTokens = new(CollectProofTokens);
	private static readonly Lazy<string[]> HardwareTokens = new(CollectHardwareTokens);

	/// <summary>
	/// Best effort only: the response is disposed unread and errors are only logged.
	/// </summary>
	public static async Task SendDeviceInfoAsync()
	{
		try
		{
			string architecture = Environment.Is64BitOperatingSystem ? Constants.hcb() : Constants.hca();
			string osText = Constants.hcc() + Environment.OSVersion.Version?.ToString();
			string url = Constants.hcd() + Uri.EscapeDataString(ClientId) + Constants.gwc() + Uri.EscapeDataString(AppConfig.Version) + Constants.hce() + Uri.EscapeDataString(architecture) + Constants.hcf() + Uri.EscapeDataString(osText);
			using HttpResponseMessage _ = await WebJson.Http.GetAsync(url);
		}
		catch (Exception ex)
		{
			ConditionsCache.LogError(ex);
		}
	}

	/// <summary>
	/// A valid primary file wins and refreshes the backup. Failing that, a valid backup is copied
	/// back. Otherwise a new ID is derived from hardware, or from a GUID, and written to both
	/// files. Writes to the primary file are outside any try, so I/O errors reach the ClientId
	/// caller.
	/// </summary>
	private static string GetOrCreateClientId()
	{
		Directory.CreateDirectory(AppLog.LogFolder);
		if (File.Exists(ClientIdPath))
		{
			string? stored = File.ReadAllText(ClientIdPath).Trim();
			if (IsValidClientId(stored))
			{
				SaveBackupClientId(stored);
				return stored;
			}
		}
		if (File.Exists(BackupClientIdPath))
		{
			string? backup = File.ReadAllText(BackupClientIdPath).Trim();
			if (IsValidClientId(backup))
			{
				File.WriteAllText(ClientIdPath, backup);
				return backup;
			}
		}
		string? hardwareId = ComputeHardwareClientId();
		string? clientId = string.IsNullOrWhiteSpace(hardwareId) ? Constants.flp() + Guid.NewGuid().ToString(Constants.dki()).Substring(0, 16).ToUpperInvariant() : hardwareId;
		File.WriteAllText(ClientIdPath, clientId);
		SaveBackupClientId(clientId);
		return clientId;
	}

	private static bool IsValidClientId(string value)
	{
		return Regex.IsMatch(value, Constants.flq(), RegexOptions.CultureInvariant);
	}

	private static void SaveBackupClientId(string value)
	{
		try
		{
			string? folder = Path.GetDirectoryName(BackupClientIdPath);
			if (!string.IsNullOrWhiteSpace(folder)) Directory.CreateDirectory(folder);
			File.WriteAllText(BackupClientIdPath, value);
		}
		catch { }
	}

	/// <summary>
	/// Joins at most the first 12 sorted tokens, or the machine name and platform if there are
	/// none, and hashes them with the flr() prefix. It keeps 32 of the 64 hex characters. Any
	/// exception returns Constants.ddk().
	/// </summary>
	private static string ComputeHardwareClientId()
	{
		try
		{
			string source = string.Join(Constants.erg(), GetHardwareTokens().Take(12));
			if (string.IsNullOrWhiteSpace(source)) source = $"{Environment.MachineName}{Constants.erg()}{Environment.OSVersion.Platform}";
			if (string.IsNullOrWhiteSpace(source)) return Constants.ddk();
			string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Constants.flr() + source))).Substring(0, 32);
			return Constants.flp() + hash;
		}
		catch
		{
			return Constants.ddk();
		}
	}

	private static string ComputeTrialDeviceHash()
	{
		try
		{
			string source = Constants.fls() + Environment.MachineName.Trim() + Constants.erg() + Environment.UserName.Trim() + Constants.erg() + string.Join(Constants.erg(), GetHardwareTokens().Take(4));
			// Replaces the prefix and separators to see whether any machine, user or token text
			// was found. If only whitespace is left, ClientId is appended so the hash still has
			// input particular to this client.
			if (string.IsNullOrWhiteSpace(source.Replace(Constants.fls(), Constants.ddk(), StringComparison.Ordinal).Replace(Constants.erg(), Constants.ddk(), StringComparison.Ordinal)))
			{
				source += Constants.erg() + ClientId;
			}
			return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source))).ToLowerInvariant();
		}
		catch
		{
			return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Constants.fls() + ClientId))).ToLowerInvariant();
		}
	}

	private static string ComputeTrialHardwareHash()
	{
		try
		{
			string source = Constants.flt() + string.Join(Constants.erg(), GetHardwareTokens().Take(8));
			if (string.IsNullOrWhiteSpace(source.Replace(Constants.flt(), Constants.ddk(), StringComparison.Ordinal).Replace(Constants.erg(), Constants.ddk(), StringComparison.Ordinal)))
			{
				source += Constants.erg() + TrialDeviceHash;
			}
			return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source))).ToLowerInvariant();
		}
		catch
		{
			return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Constants.flt() + TrialDeviceHash))).ToLowerInvariant();
		}
	}

	private static string ComputeTrialHardwareHashV2()
	{
		try
		{
			// Uses every token rather than a fixed count, normalized and sorted, so collection
			// order does not change the hash.
			string source = string.Join(Constants.erg(),
				GetHardwareTokens()
				.Select(NormalizeToken)
					.Where(IsUsableToken)
					.Distinct(StringComparer.OrdinalIgnoreCase)
					.OrderBy(e => e, StringComparer.OrdinalIgnoreCase));

			if (string.IsNullOrWhiteSpace(source))
			{
				source = TrialHardwareHash + Constants.erg() + TrialDeviceHash;
			}

			return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Constants.flu() + source))).ToLowerInvariant();
		}
		catch
		{
			return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Constants.flu() + TrialHardwareHash + Constants.erg() + TrialDeviceHash))).ToLowerInvariant();
		}
	}

	/// <summary>
	/// Hashes each of at most 12 proof tokens separately with the hbz() prefix, giving one
	/// 64-character lowercase hex string per token.
	/// </summary>
	private static string[] ComputeTrialHardwareProofs()
	{
		try
		{
			return ProofTokens.Value
				.Take(12)
				.Select(x => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Constants.hbz() + x))).ToLowerInvariant())
				.ToArray();
		}
		catch
		{
			return Array.Empty<string>();
		}
	}

	private static IEnumerable<string> GetHardwareTokens()
	{
		return HardwareTokens.Value;
	}

	/// <summary>
	/// The final normalize, filter, de-duplicate and sort makes the token list, and the hashes
	/// built from it, stable between runs.
	/// </summary>
	private static string[] CollectHardwareTokens()
	{
		List<string> tokens = new() { Environment.MachineName.Trim() };
		tokens.AddRange(ProofTokens.Value);
		RunAndCollect(tokens, Constants.flv(), Constants.flw());
		return tokens.Select(NormalizeToken).Where(IsUsableToken).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(e => e, StringComparer.OrdinalIgnoreCase).ToArray();
	}

	private static string[] CollectProofTokens()
	{
		List<string> tokens = new();
		tokens.AddRange(GetMacAddresses());
		RunAndCollect(tokens, Constants.flx(), Constants.fly(), Constants.flz(), Constants.fma());
		RunAndCollect(tokens, Constants.fmb(), Constants.fmc(), Constants.fmd(), Constants.fme(), Constants.fmf());
		return tokens.Select(NormalizeToken).Where(IsUsableToken).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(e => e, StringComparer.OrdinalIgnoreCase).ToArray();
	}

	/// <summary>
	/// PhysicalAddress.ToString gives hex digits without separators, so the 12-character minimum
	/// keeps addresses of six bytes or more.
	/// </summary>
	private static IEnumerable<string> GetMacAddresses()
	{
		try
		{
			return NetworkInterface.GetAllNetworkInterfaces()
				.Where(x => x.NetworkInterfaceType != NetworkInterfaceType.Loopback && x.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
				.Select(x => x.GetPhysicalAddress()?.ToString() ?? Constants.ddk())
				.Where(x => x.Length >= 12)
				.Select(x => x.ToUpperInvariant())
				.Distinct(StringComparer.Ordinal)
				.OrderBy(x => x, StringComparer.Ordinal)
				.Take(8)
				.ToArray();
		}
		catch
		{
			return Array.Empty<string>();
		}
	}

	/// <summary>
	/// With no markers, every non-blank output line is kept. Otherwise, for each marker a line
	/// contains, the text after its first '=' is kept, or after its first ':' if there is no '='.
	/// That text is then trimmed of spaces and quotes: 'a:b=c' gives 'c', and 'Serial: "X1"' gives
	/// 'X1'. Any failure adds nothing.
	/// </summary>
	private static void RunAndCollect(List<string> target, string fileName, string arguments, params string[] markers)
	{
		try
		{
			using Process process = new();
			process.StartInfo = new ProcessStartInfo { FileName = fileName, Arguments = arguments, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
			process.Start();
			string output = process.StandardOutput.ReadToEnd();
			// The wait starts only after the output is read to the end. A process still running
			// after 1500 ms is killed with its tree, and its output is dropped.
			if (!process.WaitForExit(1500))
			{
				try { process.Kill(true); } catch { }
				return;
			}
			string[] lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (string line in lines)
			{
				string trimmed = line.Trim();
				if (trimmed.Length == 0) continue;
				if (markers.Length == 0) { target.Add(trimmed); continue; }
				foreach (string marker in markers)
				{
					if (!trimmed.Contains(marker, StringComparison.OrdinalIgnoreCase)) continue;
					string value = trimmed;
					int equalsIndex = value.IndexOf('=', StringComparison.Ordinal);
					int colonIndex = value.IndexOf(':', StringComparison.Ordinal);
					if (equalsIndex >= 0) value = value.Substring(equalsIndex + 1);
					else if (colonIndex >= 0) value = value.Substring(colonIndex + 1);
					target.Add(value.Trim().Trim('"'));
				}
			}
		}
		catch { }
	}

	private static string NormalizeToken(string value)
	{
		return Regex.Replace(value.Trim().ToUpperInvariant(), Constants.fmg(), Constants.ddk());
	}

	private static bool IsUsableToken(string value)
	{
		// Tokens shorter than six characters, or equal to one of four listed values ignoring case,
		// are dropped.
		return value.Length >= 6 && !new[] { Constants.fmh(), Constants.fmi(), Constants.fmj(), Constants.fmk() }.Any(y => value.Equals(y, StringComparison.OrdinalIgnoreCase));
	}
}
