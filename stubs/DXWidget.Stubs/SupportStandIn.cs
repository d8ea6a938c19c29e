// Stands in for the support-report service (SupportReportSender, multipart POST /gwu): saves each
// form in its own folder under the output folder (fields.txt, the attached files, and the
// screenshot sent as Base64 text in gwt, named by gws) and answers with the success marker gwv.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace DXWidget.Stubs;

internal sealed class SupportStandIn(string output)
{
    private static readonly Regex Header = new(@"\b(?<key>name|filename)=""?(?<value>[^"";\r\n]+)");

    public Reply Save(HttpListenerRequest request)
    {
        string boundary = "--" + (request.ContentType ?? "").Split("boundary=").Last().Trim('"');
        using var buffer = new MemoryStream();
        request.InputStream.CopyTo(buffer);
        // Latin-1 keeps each byte as one character, so file parts come through the split unchanged.
        string body = Encoding.Latin1.GetString(buffer.ToArray());
        string folder = Path.Combine(output, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff"));
        Directory.CreateDirectory(folder);
        var fields = new Dictionary<string, string>();
        foreach (string part in body.Split(boundary).Skip(1).SkipLast(1))
        {
            int split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (split < 0)
                continue;
            var names = Header.Matches(part[..split]).ToDictionary(m => m.Groups["key"].Value, m => m.Groups["value"].Value);
            byte[] content = Encoding.Latin1.GetBytes(part[(split + 4)..^2]);
            if (names.TryGetValue("filename", out string? file))
                File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(file)), content);
            else
                fields[names.GetValueOrDefault("name", "")] = Encoding.UTF8.GetString(content);
        }
        File.WriteAllLines(Path.Combine(folder, "fields.txt"), fields.Select(field => $"{field.Key}: {field.Value}"));
        if (fields.TryGetValue("gws", out string? capture) && fields.TryGetValue("gwt", out string? base64))
            File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(capture)), Convert.FromBase64String(base64));
        Log.Write($"support: saved {fields.Count} fields in {folder}");
        return new Reply(200, "gwv", "text/plain");
    }
}
