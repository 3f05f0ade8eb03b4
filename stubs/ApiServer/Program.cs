// Stand-in for the product's sign-in and release server, which can't be had here. It serves only
// the calls the installer makes, in memory: one account given at start (--email, --password) and
// the release in the folder given by --release. It is not the real server.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace PriteVik.Stubs.ApiServer;

public static class StubServer
{
    public static void Main(string[] args) => Build(args).Run();

    private sealed record ReleaseFile(string FileName, string RelativePath, string FullPath, long SizeBytes, string Sha256);
    private sealed record Release(string Id, string BuildId, string Version, List<ReleaseFile> Files);
    public sealed record LoginBody(string? Email, string? Password, string? DeviceName);
    public sealed record RefreshBody(string? RefreshToken, string? Context, string? Password);

    /// <summary>Builds the server from its command line; the caller runs or starts it.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = builder.Configuration;
        var email = config["email"] ?? "";
        var password = config["password"] ?? "";
        var releaseDir = Path.GetFullPath(config["release"] ?? ".");
        var fallbackVersion = config["version"] ?? "1.0.0";
        var fallbackReleaseId = Guid.NewGuid().ToString();
        var userId = Guid.NewGuid();
        var accessTokens = new ConcurrentDictionary<string, DateTime>();
        var refreshTokens = new ConcurrentDictionary<string, DateTime>();

        object Issue()
        {
            var now = DateTime.UtcNow;
            var access = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            accessTokens[access] = now.AddMinutes(15);
            refreshTokens[refresh] = now.AddDays(30);
            return new
            {
                accessToken = access,
                refreshToken = refresh,
                accessTokenExpiresAt = accessTokens[access],
                refreshTokenExpiresAt = refreshTokens[refresh],
                user = new { id = userId, email, username = email.Split('@')[0] },
            };
        }

        IResult Refuse(string code) => Results.Json(new
        {
            message = code == "SESSION_INVALID" ? "The session is no longer valid." : "Invalid email or password.",
            code,
        }, statusCode: StatusCodes.Status401Unauthorized);

        bool KnownRefresh(string? token) =>
            token is not null && refreshTokens.TryGetValue(token, out var expires) && expires > DateTime.UtcNow;

        Release ReadRelease()
        {
            string? version = null, releaseId = null, buildId = null;
            var manifestPath = Path.Combine(releaseDir, "solvar-manifest.json");
            if (File.Exists(manifestPath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(manifestPath));
                string? Text(string name) =>
                    doc.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
                version = Text("version");
                releaseId = Text("releaseId");
                buildId = Text("buildId");
            }
            var files = Directory.EnumerateFiles(releaseDir, "*", SearchOption.AllDirectories)
                .Select(path =>
                {
                    using var stream = File.OpenRead(path);
                    return new ReleaseFile(Path.GetFileName(path), Path.GetRelativePath(releaseDir, path).Replace('\\', '/'),
                        path, stream.Length, Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant());
                })
                .ToList();
            return new Release(releaseId ?? fallbackReleaseId, buildId ?? "dev", version ?? fallbackVersion, files);
        }

        object FileEntry(Release release, ReleaseFile file) => new
        {
            fileName = file.FileName,
            relativePath = file.RelativePath,
            sizeBytes = file.SizeBytes,
            sha256 = file.Sha256,
            isPrimary = file.FileName == "Solvar.exe",
            downloadUrl = $"api/v1/update/file?releaseId={Uri.EscapeDataString(release.Id)}&fileName={Uri.EscapeDataString(file.RelativePath)}",
        };

        var app = builder.Build();

        app.MapGet("/api", () => Results.Ok());

        app.MapPost("/api/v1/auth/login", (LoginBody body) =>
            email.Length > 0 && string.Equals(body.Email?.Trim(), email, StringComparison.OrdinalIgnoreCase) && body.Password == password
                ? Results.Ok(Issue())
                : Refuse("INVALID_CREDENTIALS"));

        app.MapPost("/api/v1/auth/refresh", (RefreshBody body) =>
            KnownRefresh(body.RefreshToken) && refreshTokens.TryRemove(body.RefreshToken!, out _)
                ? Results.Ok(Issue())
                : Refuse("SESSION_INVALID"));

        app.MapPost("/api/v1/auth/reauthenticate", (RefreshBody body) =>
        {
            if (!KnownRefresh(body.RefreshToken)) return Refuse("SESSION_INVALID");
            if (body.Password != password) return Refuse("INVALID_CREDENTIALS");
            refreshTokens.TryRemove(body.RefreshToken!, out _);
            return Results.Ok(Issue());
        });

        app.MapPost("/api/v1/auth/logout", (RefreshBody body) =>
        {
            if (body.RefreshToken is not null) refreshTokens.TryRemove(body.RefreshToken, out _);
            return Results.NoContent();
        });

        app.MapGet("/api/v1/update/info", () =>
        {
            var release = ReadRelease();
            return Results.Ok(new
            {
                releaseId = release.Id, buildId = release.BuildId, latestVersion = release.Version,
                files = release.Files.Select(f => FileEntry(release, f)),
            });
        });

        app.MapGet("/api/v1/account/install-release", (HttpRequest request) =>
        {
            var header = request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : "";
            if (!accessTokens.TryGetValue(token, out var expires) || expires <= DateTime.UtcNow) return Results.Unauthorized();
            var release = ReadRelease();
            return Results.Ok(new
            {
                releaseId = release.Id, contentIdentity = release.BuildId, version = release.Version,
                files = release.Files.Select(f => FileEntry(release, f)),
            });
        });

        app.MapGet("/api/v1/update/file", (string? releaseId, string? fileName) =>
        {
            var release = ReadRelease();
            var file = release.Id != releaseId
                ? null
                : release.Files.FirstOrDefault(f => f.RelativePath == fileName) ?? release.Files.FirstOrDefault(f => f.FileName == fileName);
            return file is null ? Results.NotFound() : Results.File(file.FullPath, "application/octet-stream");
        });

        return app;
    }
}
