using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PriteVik.Shared;

/// <summary>
/// Release manifest signing and verification.
///
/// Trust model: the ECDSA P-256 private key is held only by the release side, which signs
/// `solvar-manifest.json`. The public key is embedded below, so each client verifies the exact
/// release it downloads. The file hash entries protect integrity in transit and detect
/// partial or corrupt downloads.
///
/// Verification depends on framework BCL APIs only (no NuGet dependency).
/// </summary>
public static class ReleaseSigning
{
    public const string ManifestFileName = "solvar-manifest.json";
    public const string SignatureFieldName = "signature";
    public const string Algorithm = "ECDSA-P256-SHA256";

    /// <summary>
    /// SubjectPublicKeyInfo (X.509 "PUBLIC KEY") DER, base64. Public by design; pins the
    /// release signing key.
    /// </summary>
    public const string ReleasePublicKeyBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEGMcafYFhslq7IXMl9gFHNhrQJWNRDRn234U3+SWtzAH/3X6JobCcL9794hOxJtK338JeBDk57BdbdvxphIV29A==";

    /// <summary>
    /// Canonical bytes that are signed and verified — identical on both sides, LF-joined
    /// UTF-8 with a trailing newline:
    /// "solvar-manifest/v1\nversion=..\nrelease=..\nbuild=..\n" then one sorted line per file
    /// "name|path|sha256(lower hex)\n". Lines are sorted by path, then name, using ordinal
    /// comparison.
    /// </summary>
    public static byte[] BuildCanonical(
        string version,
        string releaseId,
        string buildId,
        IEnumerable<ManifestFile> files)
    {
        var sb = new StringBuilder();
        sb.Append("solvar-manifest/v1\n");
        sb.Append("version=").Append((version ?? "").Trim()).Append('\n');
        sb.Append("release=").Append((releaseId ?? "").Trim().ToLowerInvariant()).Append('\n');
        sb.Append("build=").Append((buildId ?? "").Trim()).Append('\n');
        foreach (var f in files
            .OrderBy(f => f.Path, StringComparer.Ordinal)
            .ThenBy(f => f.Name, StringComparer.Ordinal))
        {
            sb.Append(f.Name)
                .Append('|')
                .Append(f.Path)
                .Append('|')
                .Append((f.Sha256 ?? "").Trim().ToLowerInvariant())
                .Append('\n');
        }
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Normalizes a signed relative file path. Accepts only slash-separated, non-empty path
    /// segments with safe file names (at most 4 segments, at most 200 characters); rejects
    /// empty paths and traversal ("."/".."). Backslashes are treated as slashes. The final
    /// segment must equal <paramref name="fileName"/> (case-insensitively).
    /// </summary>
    public static string? NormalizePath(string? rel, string? fileName)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(fileName)) return null;
            var name = fileName.Trim();
            if (!IsSafeName(name)) return null;

            var p = (rel ?? "").Replace('\\', '/').Trim().Trim('/');
            if (p.Length == 0 || p.Length > 200) return null;
            var segments = p.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0 || segments.Length > 4) return null;
            foreach (var segment in segments)
                if (!IsSafeName(segment)) return null;
            if (!string.Equals(segments[^1], name, StringComparison.OrdinalIgnoreCase))
                return null;
            return string.Join("/", segments);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Conservative single-segment file name guard: letters/digits/./_/- only, non-empty,
    /// at most 128 characters; never "."/"..".
    /// </summary>
    public static bool IsSafeName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name) || name is "." or "..")
            return false;
        if (name.Length > 128)
            return false;
        foreach (var ch in name)
        {
            if (!(char.IsLetterOrDigit(ch) || ch == '.' || ch == '_' || ch == '-'))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Shape + traversal guard for manifest entries: non-blank safe name, a 64-character hex
    /// SHA-256, and a relative path whose final segment is that name (paths like "libs/a.dll"
    /// are allowed). Returns a reason token or null.
    /// </summary>
    public static string? ValidateEntries(IEnumerable<ManifestFile> files)
    {
        try
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in files)
            {
                if (string.IsNullOrWhiteSpace(f.Name) || !IsSafeName(f.Name.Trim()))
                    return "bad-name";
                var hash = (f.Sha256 ?? "").Trim();
                if (hash.Length != 64 || !IsHex(hash))
                    return "bad-sha";
                var normalizedPath = NormalizePath(f.Path, f.Name);
                if (normalizedPath is null)
                    return "bad-path";
                if (!seen.Add(normalizedPath + "\0" + f.Name.Trim().ToLowerInvariant()))
                    return "duplicate-path";
            }
            return null;
        }
        catch
        {
            return "invalid";
        }
    }

    static bool IsHex(string s)
    {
        foreach (var c in s)
        {
            var ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
            if (!ok) return false;
        }
        return true;
    }

    /// <summary>Signing side: sign canonical bytes with the release ECDSA key (DER signature).</summary>
    public static string Sign(ECDsa privateKey, byte[] canonical)
        => Convert.ToBase64String(privateKey.SignData(canonical, HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence));

    /// <summary>
    /// Client side: verify a base64 DER signature over the canonical bytes. Prefers the passed
    /// key; otherwise the embedded release anchor. The key is disposed afterwards. Never returns
    /// true when signature bytes are missing, malformed, or verification/decoding throws.
    /// </summary>
    public static bool Verify(string? signatureBase64, byte[] canonical, ECDsa? publicKey = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(signatureBase64)) return false;
            var sig = Convert.FromBase64String(signatureBase64.Trim());
            var key = publicKey ?? CreateEmbeddedPublicKey();
            using (key)
            {
                if (key is null) return false;
                return key.VerifyData(canonical, sig, HashAlgorithmName.SHA256,
                    DSASignatureFormat.Rfc3279DerSequence);
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>ECDsa from the embedded SubjectPublicKeyInfo, or null if unavailable.</summary>
    public static ECDsa? CreateEmbeddedPublicKey()
    {
        try
        {
            return CreatePublicKeyFromBase64(ReleasePublicKeyBase64);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Imports SubjectPublicKeyInfo DER from base64 into a new ECDsa (caller disposes).</summary>
    public static ECDsa CreatePublicKeyFromBase64(string base64)
    {
        var ecdsa = ECDsa.Create();
        try
        {
            var der = Convert.FromBase64String(base64.Trim());
            ecdsa.ImportSubjectPublicKeyInfo(der, out _);
            return ecdsa;
        }
        catch
        {
            ecdsa.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Indented manifest JSON: version, releaseId, buildId, sorted files (path included), and
    /// the ECDSA signature base64.
    /// </summary>
    public static string BuildManifestJson(string version, string releaseId, string buildId,
        IEnumerable<ManifestFile> files, string? signatureBase64)
    {
        var obj = new
        {
            version,
            releaseId,
            buildId,
            files = files.OrderBy(f => f.Path, StringComparer.Ordinal)
                .ThenBy(f => f.Name, StringComparer.Ordinal)
                .Select(f => new { name = f.Name, path = f.Path, sha256 = (f.Sha256 ?? "").ToLowerInvariant() })
                .ToList(),
            signature = signatureBase64
        };
        return JsonSerializer.Serialize(obj, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Parses a manifest. Returns false (never throws) for missing or non-string fields.
    /// A file entry without a path gets an empty path.
    /// </summary>
    public static bool TryParseManifest(string? json, out ManifestData? data)
    {
        data = null;
        try
        {
            if (string.IsNullOrWhiteSpace(json)) return false;
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = false });
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            if (!root.TryGetProperty("version", out var vEl) || vEl.ValueKind != JsonValueKind.String) return false;
            if (!root.TryGetProperty("releaseId", out var rEl) || rEl.ValueKind != JsonValueKind.String) return false;
            if (!root.TryGetProperty("buildId", out var bEl) || bEl.ValueKind != JsonValueKind.String) return false;
            if (!root.TryGetProperty(SignatureFieldName, out var sigEl) || sigEl.ValueKind != JsonValueKind.String) return false;

            var files = new List<ManifestFile>();
            if (root.TryGetProperty("files", out var filesEl) && filesEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in filesEl.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object) return false;
                    if (!item.TryGetProperty("name", out var nEl) || nEl.ValueKind != JsonValueKind.String) return false;
                    if (!item.TryGetProperty("sha256", out var hEl) || hEl.ValueKind != JsonValueKind.String) return false;
                    var path = "";
                    if (item.TryGetProperty("path", out var pEl))
                    {
                        if (pEl.ValueKind != JsonValueKind.String) return false;
                        path = pEl.GetString() ?? "";
                    }
                    files.Add(new ManifestFile(nEl.GetString() ?? "", path, hEl.GetString() ?? ""));
                }
            }

            data = new ManifestData(vEl.GetString() ?? "", rEl.GetString() ?? "", bEl.GetString() ?? "", files,
                sigEl.GetString() ?? "");
            return true;
        }
        catch
        {
            data = null;
            return false;
        }
    }

    static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Fail-closed gate before apply: true only when the manifest json parses; version and
    /// release identity match; the entries are valid; the signed file set equals the fetched
    /// set exactly (every fetched file signed with a matching SHA-256, counts equal); and the
    /// anchor signature verifies over the canonical bytes. Returns null on success, otherwise
    /// a short reason token for logging: bad-anchor | malformed | version-mismatch |
    /// identity-mismatch | build-mismatch | entries-invalid:* | duplicate-entries |
    /// file-set-mismatch | bad-signature | invalid.
    /// </summary>
    public static string? VerifyRelease(
        string manifestJson,
        string version,
        string? releaseId,
        IEnumerable<ManifestFile> fetchedFiles,
        ECDsa anchor,
        string? expectedBuildId = null)
    {
        try
        {
            if (anchor is null) return "bad-anchor";
            if (!TryParseManifest(manifestJson, out var m) || m is null) return "malformed";
            if (!m.Version.Equals((version ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                return "version-mismatch";
            if (!string.IsNullOrWhiteSpace(releaseId) &&
                !m.ReleaseId.Equals(releaseId.Trim(), StringComparison.OrdinalIgnoreCase))
                return "identity-mismatch";
            if (!string.IsNullOrWhiteSpace(expectedBuildId) &&
                !m.BuildId.Equals(expectedBuildId.Trim(), StringComparison.Ordinal))
                return "build-mismatch";

            var entryError = ValidateEntries(m.Files);
            if (entryError is not null) return "entries-invalid:" + entryError;

            var signed = m.Files.ToDictionary(f => f.Path + "\0" + f.Name, f => f, StringComparer.Ordinal);
            if (signed.Count != m.Files.Count) return "duplicate-entries";

            var fetched = fetchedFiles
                .Select(f => new ManifestFile(f.Name,
                    string.IsNullOrWhiteSpace(f.Path) ? (f.Name ?? "") : f.Path,
                    f.Sha256))
                .ToList();
            foreach (var f in fetched)
            {
                var path = (f.Path ?? "").Replace('\\', '/').Trim().Trim('/');
                if (!signed.TryGetValue(path + "\0" + f.Name, out var sig) ||
                    !string.Equals(sig.Sha256 ?? "", f.Sha256 ?? "", StringComparison.OrdinalIgnoreCase))
                    return "file-set-mismatch";
            }
            if (fetched.Count != m.Files.Count) return "file-set-mismatch";

            var canonical = BuildCanonical(m.Version, m.ReleaseId, m.BuildId, m.Files);
            if (!Verify(m.Signature, canonical, anchor)) return "bad-signature";
            return null;
        }
        catch
        {
            return "invalid";
        }
    }

    public sealed record ManifestFile(string Name, string Path, string Sha256);

    public sealed record ManifestData(string Version, string ReleaseId, string BuildId, List<ManifestFile> Files, string Signature);
}
