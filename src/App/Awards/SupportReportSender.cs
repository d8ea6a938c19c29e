/*
 * Sends a support contact as a multipart form to a fixed endpoint through the shared WebJson.Http
 * client. The form carries the app and version, the language, the request fields, the client id,
 * OS details and, when present, a capture. The message body is expanded with license status and
 * the tail of the diagnostic log. A call counts as sent only when the status is a success and the
 * reply contains an expected marker. PickSubjectText separately maps a free-form category to a
 * localized subject.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace App.Awards;

/// <summary>サポートへの問い合わせを送信</summary>
internal static class SupportReportSender {
    /// <summary>フィードバックを送信</summary>
    public static async Task SendReportAsync(ContactRequest request) {
        // Disposing the form also releases the string parts added to it.
        using var form = new System.Net.Http.MultipartFormDataContent();
        AddField(form, Constants.gwl(), Constants.fmz());
        AddField(form, Constants.gwm(), AppConfig.DisplayVersion);
        AddField(form, Constants.fjz(), request.Language == DisplayLanguage.Japanese ? Constants.fgf() : Constants.fka());
        AddField(form, Constants.gwn(), request.Kind);
        AddField(form, Constants.fil(), request.Callsign);
        AddField(form, Constants.gwo(), request.Email);
        AddField(form, Constants.fnc(), BuildMessage(request));
        AddField(form, Constants.gwp(), ClientIdentity.ClientId);
        AddField(form, Constants.gwq(), System.Runtime.InteropServices.RuntimeInformation.OSDescription);
        AddField(form, Constants.gwr(), System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant());
        if (request.Capture is not null) {
            AddField(form, Constants.gws(), request.Capture.FileName);
            // The capture travels as a Base64 text field with its file name beside it, not as a
            // file part.
            AddField(form, Constants.gwt(), Convert.ToBase64String(request.Capture.Bytes));
        }

        using var response = await WebJson.Http.PostAsync(Constants.gwu(), form);
        var body = await response.Content.ReadAsStringAsync();
        // A 2xx status alone is not enough. Without the marker, matched case-insensitively, the
        // raw reply body becomes the exception message.
        if (!response.IsSuccessStatusCode || !body.Contains(Constants.gwv(), StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidOperationException(body);
        }
    }

    /// <summary>問い合わせカテゴリ名を翻訳する</summary>
    public static string PickSubjectText(string category, DisplayLanguage language) {
        // The category is lowercased first and then matched ordinally. The checks run in order, so
        // the first constant contained in the text wins. If none match, the final pair of
        // constants is returned.
        var text = category.ToLowerInvariant();
        if (text.Contains(Constants.eok(), StringComparison.Ordinal)) return language == DisplayLanguage.Japanese ? Constants.eom() : Constants.eol();
        if (text.Contains(Constants.eon(), StringComparison.Ordinal)) return language == DisplayLanguage.Japanese ? Constants.eop() : Constants.eoo();
        if (text.Contains(Constants.eoq(), StringComparison.Ordinal)) return language == DisplayLanguage.Japanese ? Constants.eos() : Constants.eor();
        if (text.Contains(Constants.eot(), StringComparison.Ordinal)) return language == DisplayLanguage.Japanese ? Constants.eov() : Constants.eou();
        if (text.Contains(Constants.eow(), StringComparison.Ordinal)) return language == DisplayLanguage.Japanese ? Constants.eoy() : Constants.eox();
        return text.Contains(Constants.eoz(), StringComparison.Ordinal) ? language == DisplayLanguage.Japanese ? Constants.epb() : Constants.epa() : language == DisplayLanguage.Japanese ? Constants.epd() : Constants.epc();
    }

    /// <summary>送信フィールドを追加</summary>
    private static void AddField(System.Net.Http.MultipartFormDataContent form, string name, string value) => form.Add(new System.Net.Http.StringContent(value, System.Text.Encoding.UTF8), name);

    /// <summary>送信時点の状態を含めた内容を作る</summary>
    private static string BuildMessage(ContactRequest request) {
        // The license is read at send time, so the report shows its state as of submission.
        var status = LicenseManager.ReadCurrentLicense();
        var lines = new System.Collections.Generic.List<string> {
            Constants.epe(),
            Constants.epf() + AppConfig.DisplayVersion,
            Constants.epg() + System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            Constants.eph() + System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            Constants.dgt() + ClientIdentity.ClientId,
            Constants.epi() + (status.IsActive ? Constants.dhd() : Constants.epj()) + Constants.dhv() + status.Plan + Constants.dhv() + status.ExpirationText + Constants.dit() + status.Message,
            Constants.epk() + AppLog.LogFilePath,
            Constants.ddk(),
            Constants.epl(),
            ReadLogTail(),
            Constants.ddk(),
            Constants.epm(),
            request.Message
        };
        // Lines are joined with the platform newline, so separators differ between Windows and
        // other systems.
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>診断ログの末尾を添付内容に使う</summary>
    private static string ReadLogTail() {
        // Only the last 25 log lines are included. A missing file or any read error yields a
        // constant instead, so a locked or unreadable log never stops the report from being sent.
        try { return File.Exists(AppLog.LogFilePath) ? string.Join(Environment.NewLine, File.ReadLines(AppLog.LogFilePath).TakeLast(25)) : Constants.dgu(); } catch { return Constants.dgu(); }
    }
}
