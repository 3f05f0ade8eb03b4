using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Security.Cryptography;

namespace PriteVik.Installer.Services;

public sealed class ReleaseApi
{
    private readonly string _baseUrl;

    public ReleaseApi(string apiBaseUrl) => _baseUrl = apiBaseUrl.TrimEnd('/') + "/";

    public async System.Threading.Tasks.Task<ReleaseInfo?> GetInfoAsync(System.Threading.CancellationToken ct)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var doc = await http.GetFromJsonAsync<JsonDocument>(_baseUrl + "api/v1/update/info", ct);
            return doc == null ? null : ParseInfo(doc.RootElement, false);
        }
        catch { return null; }
    }

    public async System.Threading.Tasks.Task<ReleaseInfo?> GetInstallInfoAsync(string accessToken, System.Threading.CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(accessToken)) return null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await http.GetAsync(_baseUrl + "api/v1/account/install-release", ct);
            if (!response.IsSuccessStatusCode) return null;
            using var doc = await response.Content.ReadFromJsonAsync<JsonDocument>(ct);
            return doc == null ? null : ParseInfo(doc.RootElement, true);
        }
        catch { return null; }
    }

    private ReleaseInfo? ParseInfo(JsonElement root, bool useManifestUrls)
    {

        var releaseId = root.TryGetProperty("releaseId", out var rId) && rId.ValueKind == JsonValueKind.String
            ? rId.GetString()
            : null;
        var identityKey = useManifestUrls ? "contentIdentity" : "buildId";
        var versionKey = useManifestUrls ? "version" : "latestVersion";
        var contentIdentity = root.TryGetProperty(identityKey, out var bId) && bId.ValueKind == JsonValueKind.String
            ? bId.GetString() ?? ""
            : "";
        var version = root.TryGetProperty(versionKey, out var lv)
            ? lv.GetString() ?? ""
            : "";

        if (string.IsNullOrWhiteSpace(releaseId) || string.IsNullOrWhiteSpace(version) ||
            string.IsNullOrWhiteSpace(contentIdentity)) return null;

        var files = new List<ReleaseFile>();
        if (root.TryGetProperty("files", out var filesProp) && filesProp.ValueKind == JsonValueKind.Array)
        {
            foreach (var f in filesProp.EnumerateArray())
            {
                var fileName = f.TryGetProperty("fileName", out var fn)
                    ? fn.GetString() ?? ""
                    : "";
                var sizeBytes = f.TryGetProperty("sizeBytes", out var sb) && sb.TryGetInt64(out var sbi) ? sbi : 0;
                var sha256 = f.TryGetProperty("sha256", out var sh)
                    ? sh.GetString() ?? ""
                    : "";
                var isPrimary = f.TryGetProperty("isPrimary", out var ip) && ip.ValueKind == JsonValueKind.True;
                if (!string.IsNullOrWhiteSpace(fileName) && sizeBytes > 0 && sha256.Length == 64)
                {
                    var url = useManifestUrls && f.TryGetProperty("downloadUrl", out var du)
                        ? du.GetString() ?? $"api/v1/update/file?releaseId={releaseId}&fileName={Uri.EscapeDataString(fileName)}"
                        : isPrimary && root.TryGetProperty("artifactDownloadUrl", out var adl) && !string.IsNullOrWhiteSpace(adl.GetString())
                            ? adl.GetString()!
                            : $"api/v1/update/file?releaseId={releaseId}&fileName={Uri.EscapeDataString(fileName)}";
                    var relativePath = f.TryGetProperty("relativePath", out var rp)
                        ? rp.GetString() ?? ""
                        : "";
                    files.Add(new ReleaseFile(fileName, sizeBytes, sha256, isPrimary, url, relativePath));
                }
            }
        }

        if (files.Count == 0 || !files.Any(f => f.IsPrimary)) return null;
        return new ReleaseInfo(releaseId, contentIdentity, version, files);
    }

    public async System.Threading.Tasks.Task CheckApiAsync(System.Threading.CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        using var response = await http.GetAsync(_baseUrl + "api", ct);
        response.EnsureSuccessStatusCode();
    }

    public async System.Threading.Tasks.Task DownloadAsync(
        string urlOrPath,
        string destPath,
        Action<long, long?> progress,
        System.Threading.CancellationToken ct,
        string? accessToken = null)
    {
        // Accepte soit URL absolue, soit chemin relatif
        var url = urlOrPath.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? urlOrPath
            : _baseUrl + urlOrPath.TrimStart('/');

        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        if (!string.IsNullOrWhiteSpace(accessToken) &&
            Uri.TryCreate(url, UriKind.Absolute, out var downloadUri) &&
            Uri.TryCreate(_baseUrl, UriKind.Absolute, out var apiUri) &&
            downloadUri.GetLeftPart(UriPartial.Authority).Equals(apiUri.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
        {
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        }
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();

        var total = resp.Content.Headers.ContentLength;
        var dir = Path.GetDirectoryName(destPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        await using var fs = File.Create(destPath);
        await using var stream = await resp.Content.ReadAsStreamAsync(ct);

        var buffer = new byte[256 * 1024];
        long done = 0;
        int n;
        while ((n = await stream.ReadAsync(buffer, ct)) > 0)
        {
            await fs.WriteAsync(buffer.AsMemory(0, n), ct);
            done += n;
            progress(done, total);
        }
    }

    public sealed record ReleaseFile(string FileName, long SizeBytes, string Sha256, bool IsPrimary, string DownloadUrl, string RelativePath = "");
    public sealed record ReleaseInfo(string ReleaseId, string ContentIdentity, string Version, List<ReleaseFile> Files);
}
