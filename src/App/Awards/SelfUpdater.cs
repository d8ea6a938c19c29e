/*
 * Checks a remote version string for this client and, when it is newer than the running version,
 * downloads the update ZIP, checks it against a published SHA-256 value, extracts it into a fresh
 * staging folder and finds the new bundle inside. It then writes a shell helper into that folder,
 * starts it with /bin/sh and exits. Once this process is gone, the helper backs up the old bundle
 * and swaps in the new one. A static flag blocks overlapping checks, and failures are logged
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace App.Awards;

internal static class SelfUpdater
{
    private const string _AppBundleName = "PRIDARIO DX Widget.app";
    private const string _AppExecutableName = "PRIDARIO DX Widget";
    /// <summary>
    /// True while a check is in progress, so a second call returns at once; the finally block
    /// resets it when a check stops without exiting the process.
    /// </summary>
    private static bool _StartupUpdateRunning;

    public static async Task CheckForUpdateAsync(bool force = false)
    {
        if (_StartupUpdateRunning) { return; }
        string? appBundlePath = FindRunningAppBundlePath();
        // Without an enclosing .app bundle there is nothing to replace, so the check stops before
        // any network request.
        if (string.IsNullOrWhiteSpace(appBundlePath)) { return; }
        _StartupUpdateRunning = true;
        try
        {
            string latestVersion = (await WebJson.Http.GetStringAsync(AppConfig.VersionCheckUrl + Uri.EscapeDataString(ClientIdentity.ClientId))).Trim();
            // Only a strictly newer remote version goes on; an equal or older one returns here,
            // and only a forced check logs that outcome.
            if (!CompareVersions(latestVersion, AppConfig.Version))
            {
                if (force) { AppLog.AppendLog("Manual startup update check completed; no newer bundle update is pending. Current=" + AppConfig.Version + ", latest=" + latestVersion); }
                return;
            }

            string updateRoot = Path.Combine(AppLog.LogFolder, "UpdateBundle");
            // The GUID suffix gives each attempt its own folder, and sanitizing keeps the version
            // text from adding separators or other characters to the folder name.
            string stagingPath = Path.Combine(updateRoot, "Staging-" + SanitizeForPath(latestVersion) + "-" + Guid.NewGuid().ToString("N"));
            string extractPath = Path.Combine(stagingPath, "Extracted");
            Directory.CreateDirectory(extractPath);
            // Runs after the new folder exists, so leftovers from earlier attempts are removed
            // while the current folder is skipped by name.
            CleanupOldStagingDirectories(updateRoot, stagingPath);

            string zipPath = Path.Combine(stagingPath, "update.zip");
            await DownloadFileAsync(AppConfig.UpdateZipUrl, zipPath);
            // Verification comes before extraction, so a mismatched download throws here and
            // nothing is extracted or launched.
            await VerifySha256Async(zipPath);

            ZipFile.ExtractToDirectory(zipPath, extractPath);
            string? newAppPath = FindAppBundle(extractPath);
            if (string.IsNullOrWhiteSpace(newAppPath)) { throw new FileNotFoundException("The update ZIP does not contain an application bundle."); }
            string helperPath = CreateApplyHelper(stagingPath, newAppPath, appBundlePath, AppConfig.Version, latestVersion, ClientIdentity.ClientId);
            ProcessStartInfo startInfo = new() { FileName = "/bin/sh", UseShellExecute = false, CreateNoWindow = true };
            startInfo.ArgumentList.Add(helperPath);
            Process.Start(startInfo);
            // Exiting right after starting the helper lets its wait loop see the old executable
            // gone before the bundle is touched.
            Environment.Exit(0);
        }
        catch (Exception error) { ConditionsCache.LogError(error); }
        finally { _StartupUpdateRunning = false; }
    }

    private static async Task DownloadFileAsync(string sourceUrl, string targetPath)
    {
        await using Stream source = await WebJson.Http.GetStreamAsync(sourceUrl);
        await using FileStream target = File.Create(targetPath);
        await source.CopyToAsync(target);
    }

    private static async Task VerifySha256Async(string filePath)
    {
        string checksumText = (await WebJson.Http.GetStringAsync(AppConfig.UpdateZipSha256Url)).Trim();
        // Only the first whitespace-separated token is used, so a sha256sum-style line such as
        // "<hash>  update.zip" yields just the hash.
        string expectedHash = checksumText.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
        // An empty or malformed token, anything but exactly 64 hex digits, throws instead of being
        // compared.
        if (!Regex.IsMatch(expectedHash, "^[0-9A-Fa-f]{64}$")) { throw new InvalidDataException("The update checksum file is invalid."); }
        await using FileStream stream = File.OpenRead(filePath);
        byte[] actualHash = await SHA256.HashDataAsync(stream);
        // Convert.ToHexString gives uppercase digits, so the comparison ignores case to accept a
        // lowercase checksum.
        if (!Convert.ToHexString(actualHash).Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The downloaded update failed SHA-256 verification.");
        }
    }

    /// <summary>
    /// Tries the process path, the base directory and the current directory in turn, walking each
    /// up through its parents. The first directory that ends in .app and has Contents/MacOS wins,
    /// so /Applications/X.app/Contents/MacOS/X climbs to /Applications/X.app.
    /// </summary>
    private static string? FindRunningAppBundlePath()
    {
        foreach (string candidate in new[]
        {
            Environment.ProcessPath ?? string.Empty,
            AppContext.BaseDirectory,
            Directory.GetCurrentDirectory()
        })
        {
            string current = candidate;
            while (!string.IsNullOrWhiteSpace(current))
            {
                if (current.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
                    && Directory.Exists(Path.Combine(current, "Contents", "MacOS")))
                { return Path.GetFullPath(current); }
                string? parent = Directory.GetParent(current)?.FullName;
                // At the filesystem root GetParent returns null, and the empty string ends the
                // walk for that candidate.
                current = parent ?? string.Empty;
            }
        }
        return null;
    }

    /// <summary>
    /// A same-named folder directly under the root is accepted without further checks. Deeper
    /// matches must contain one of the two executable names in Contents/MacOS. The result is null
    /// when nothing matches.
    /// </summary>
    private static string? FindAppBundle(string rootPath)
    {
        string directCandidate = Path.Combine(rootPath, _AppBundleName);
        if (Directory.Exists(directCandidate)) { return directCandidate; }
        return Directory
            .EnumerateDirectories(rootPath, _AppBundleName, SearchOption.AllDirectories)
            .FirstOrDefault(path => File.Exists(Path.Combine(path, "Contents", "MacOS", _AppExecutableName))
                || File.Exists(Path.Combine(path, "Contents", "MacOS/DXWidget.Mac")));
    }

    /// <summary>
    /// Writes the helper script into the staging folder, next to its log and backup folder, and
    /// returns the script's path.
    /// </summary>
    private static string CreateApplyHelper(string stagingPath, string newAppPath, string oldAppPath, string currentVersion, string latestVersion, string clientId)
    {
        string helperPath = Path.Combine(stagingPath, "apply-update.sh");
        // Falls back to Applications in the user's home folder when the old bundle path has no
        // parent.
        string parentPath = Directory.GetParent(oldAppPath)?.FullName
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Applications");

        // Every injected value goes through Quote, and set -eu stops the script on an unset
        // variable or an unhandled failure. The script polls pgrep for up to 120 seconds. On a
        // timeout, a failed backup or a failed copy it removes the temporary copy, reopens the old
        // app and exits. The new bundle is first copied to a hidden timestamped sibling in the
        // same parent, so the final step is a rename. If that rename fails, the backup is copied
        // back.
        string script = "#!/bin/sh\nset -eu\nNEW_APP=" + Quote(newAppPath) +
            "\nOLD_APP=" + Quote(oldAppPath) +
            "\nPARENT=" + Quote(parentPath) +
            "\nCURRENT_VERSION=" + Quote(currentVersion) +
            "\nLATEST_VERSION=" + Quote(latestVersion) +
            "\nWIDGET_ID=" + Quote(clientId) +
            "\nALT_EXECUTABLE=" + Quote("DXWidget.Mac") +
            "\nSTAGING=" + Quote(stagingPath) +
            "\nLOG_FILE=\"$STAGING/apply-update.log\"\n" +
            "BACKUP_ROOT=\"$STAGING/Backup\"\n" +
            "BACKUP_APP=\"$BACKUP_ROOT/$(basename \"$OLD_APP\")\"\n" +
            "STAMP=$(date -u +%Y%m%dT%H%M%SZ)\n" +
            "TEMP_NEW=\"$PARENT/.$(basename \"$OLD_APP\" .app).update.$STAMP.app\"\n" +
            "step() { printf '%s %s\\n' \"$(date -u '+%Y-%m-%d %H:%M:%S +0000')\" \"$1\" >> \"$LOG_FILE\"; }\n" +
            "cleanup_failure() { rm -rf \"$TEMP_NEW\"; if [ -d \"$OLD_APP\" ]; then open \"$OLD_APP\"; fi; }\n" +
            "step \"Build identity: updating from $CURRENT_VERSION to $LATEST_VERSION, clientId=$WIDGET_ID.\"\n" +
            "i=0; while [ $i -lt 120 ]; do if ! pgrep -f \"$OLD_APP/Contents/MacOS/\" >/dev/null 2>&1; then break; fi; sleep 1; i=$((i + 1)); done\n" +
            "step \"Wait for old process exited in ${i}s.\"\n" +
            "if [ $i -ge 120 ]; then step 'Old process did not exit; the old application remains untouched.'; cleanup_failure; exit 1; fi\n" +
            "mkdir -p \"$BACKUP_ROOT\"; chmod 700 \"$BACKUP_ROOT\"\n" +
            "ditto \"$OLD_APP\" \"$BACKUP_APP\" || { step 'Backup creation failed; the old application remains untouched.'; cleanup_failure; exit 1; }\n" +
            "test -d \"$BACKUP_APP\" || { step 'Backup validation failed; the old application remains untouched.'; cleanup_failure; exit 1; }\n" +
            "step \"Backup created: $BACKUP_APP\"\n" +
            "rm -rf \"$TEMP_NEW\"\n" +
            "mkdir -p \"$PARENT\"\n" +
            "# Copy into a hidden sibling first. The original app remains untouched\n" +
            "# until the complete replacement bundle has been created successfully.\n" +
            "ditto \"$NEW_APP\" \"$TEMP_NEW\" || { step 'Copy of the new application failed; the old application remains untouched.'; cleanup_failure; exit 1; }\n" +
            "if [ -f \"$TEMP_NEW/Contents/MacOS/PRIDARIO DX Widget\" ]; then chmod 755 \"$TEMP_NEW/Contents/MacOS/PRIDARIO DX Widget\"; fi\n" +
            "if [ -f \"$TEMP_NEW/Contents/MacOS/$ALT_EXECUTABLE\" ]; then chmod 755 \"$TEMP_NEW/Contents/MacOS/$ALT_EXECUTABLE\"; fi\n" +
            "rm -rf \"$OLD_APP\"\n" +
            "if mv \"$TEMP_NEW\" \"$OLD_APP\"; then\n" +
            "  step 'Final rename completed; launching replacement application.'\n" +
            "  open -n \"$OLD_APP\"\n" +
            "else\n" +
            "  step 'Final rename failed; restoring backup application.'\n" +
            "  ditto \"$BACKUP_APP\" \"$OLD_APP\" || true\n" +
            "  cleanup_failure\n" +
            "fi\n";

        File.WriteAllText(helperPath, script);
        // SetUnixFileMode is not supported on Windows, so the owner-only read, write and execute
        // mode is applied only on other systems.
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(
                helperPath,
                UnixFileMode.UserExecute
                | UnixFileMode.UserWrite
                | UnixFileMode.UserRead);
        }
        return helperPath;
    }

    /// <summary>
    /// Deletes every Staging-* folder except currentPath. Errors are logged and swallowed, so a
    /// leftover that can't be removed does not stop the update; the ordinal match works because
    /// both paths are built from the same root.
    /// </summary>
    private static void CleanupOldStagingDirectories(string updateRoot, string currentPath)
    {
        try
        {
            if (!Directory.Exists(updateRoot)) { return; }
            foreach (string path in Directory.EnumerateDirectories(updateRoot, "Staging-*"))
            {
                if (path.Equals(currentPath, StringComparison.Ordinal)) { continue; }
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception error) { ConditionsCache.LogError(error); }
    }

    /// <summary>
    /// Returns true only when left is strictly greater. Shorter lists are padded with zeros, so
    /// "1.2" against "1.2.0" is equal and gives false. Parts compare as numbers, so "1.10" against
    /// "1.9" gives true.
    /// </summary>
    private static bool CompareVersions(string left, string right)
    {
        List<int> leftParts = ParseVersion(left);
        List<int> rightParts = ParseVersion(right);
        int count = Math.Max(leftParts.Count, rightParts.Count);
        while (leftParts.Count < count) { leftParts.Add(0); }
        while (rightParts.Count < count) { rightParts.Add(0); }
        for (int index = 0; index < count; index++)
        {
            if (leftParts[index] > rightParts[index]) { return true; }
            if (leftParts[index] < rightParts[index]) { return false; }
        }
        return false;
    }

    /// <summary>
    /// Every run of digits becomes one part and other characters are ignored, so "v2.3-beta4" gives
    /// [2, 3, 4]. Text without digits gives [0], and a run too large for int becomes 0.
    /// </summary>
    private static List<int> ParseVersion(string value)
    {
        return Regex.Matches(value ?? string.Empty, @"\d+")
            .Select(match => int.TryParse(match.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) ? number : 0)
            .DefaultIfEmpty(0)
            .ToList();
    }

    /// <summary>
    /// Any character outside letters, digits, dot, underscore and hyphen becomes an underscore, so
    /// "1.2/3 b" turns into "1.2_3_b".
    /// </summary>
    private static string SanitizeForPath(string value)
    {
        return Regex.Replace(value, @"[^0-9A-Za-z._-]", "_");
    }

    /// <summary>
    /// Wraps the value in single quotes and turns each embedded quote into '\'' (close, escaped
    /// quote, reopen), so it's becomes 'it'\''s'.
    /// </summary>
    private static string Quote(string value)
    {
        return "'" + value.Replace("'", "'\\''", StringComparison.Ordinal) + "'";
    }
}
