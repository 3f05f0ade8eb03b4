using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using PriteVik.Installer.Services;
using PriteVik.Stubs.ApiServer;
using Xunit;

namespace PriteVik.Installer.Tests;

/// <summary>The release API against the stand-in server, started in-process on a free port.</summary>
public class ReleaseApiTests
{
    private static string ReleaseFolder(bool withPrimary)
    {
        var dir = Directory.CreateTempSubdirectory("release-").FullName;
        if (withPrimary) File.WriteAllText(Path.Combine(dir, "Solvar.exe"), "primary bytes");
        Directory.CreateDirectory(Path.Combine(dir, "libs"));
        File.WriteAllText(Path.Combine(dir, "libs", "a.dll"), "library bytes");
        File.WriteAllText(Path.Combine(dir, "solvar-manifest.json"),
            """{ "version": "2.1.0", "releaseId": "3f7c1d2e-0000-4000-8000-000000000001", "buildId": "b-42" }""");
        return dir;
    }

    private static async Task<(WebApplication Server, string Url)> StartAsync(string releaseDir)
    {
        var server = StubServer.Build(new[]
        {
            "--urls", "http://127.0.0.1:0", "--release", releaseDir, "--email", "user@example.com", "--password", "secret",
        });
        await server.StartAsync();
        return (server, server.Urls.First() + "/");
    }

    private static async Task<string> SignInAsync(string url)
    {
        using var http = new HttpClient();
        using var response = await http.PostAsJsonAsync(url + "api/v1/auth/login",
            new { email = "user@example.com", password = "secret", deviceName = "test" });
        response.EnsureSuccessStatusCode();
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return body.RootElement.GetProperty("accessToken").GetString()!;
    }

    [Fact]
    public async Task SignedInInstallListsAndDownloadsTheRelease()
    {
        var (server, url) = await StartAsync(ReleaseFolder(withPrimary: true));
        await using var _ = server;
        var api = new ReleaseApi(url);
        var token = await SignInAsync(url);

        var release = await api.GetInstallInfoAsync(token, CancellationToken.None);

        Assert.NotNull(release);
        Assert.Equal("2.1.0", release.Version);
        Assert.Equal(new[] { "Solvar.exe", "libs/a.dll", "solvar-manifest.json" }.Order(),
            release.Files.Select(f => f.RelativePath).Order());
        Assert.True(release.Files.Single(f => f.IsPrimary).FileName == "Solvar.exe");
        var target = Directory.CreateTempSubdirectory("download-").FullName;
        foreach (var file in release.Files)
        {
            var path = Path.Combine(target, file.RelativePath);
            await api.DownloadAsync(file.DownloadUrl, path, (_, _) => { }, CancellationToken.None, token);
            Assert.Equal(file.Sha256, await HashUtil.Sha256FileAsync(path));
        }
    }

    [Fact]
    public async Task UnknownTokenGetsNoReleaseButPublicInfoIsServed()
    {
        var (server, url) = await StartAsync(ReleaseFolder(withPrimary: true));
        await using var _ = server;
        var api = new ReleaseApi(url);

        Assert.Null(await api.GetInstallInfoAsync("not-a-token", CancellationToken.None));
        var info = await api.GetInfoAsync(CancellationToken.None);
        Assert.NotNull(info);
        Assert.Equal("2.1.0", info.Version);
        Assert.Equal("b-42", info.ContentIdentity);
    }

    [Fact]
    public async Task ReleaseWithoutPrimaryFileIsRefused()
    {
        var (server, url) = await StartAsync(ReleaseFolder(withPrimary: false));
        await using var _ = server;

        Assert.Null(await new ReleaseApi(url).GetInstallInfoAsync(await SignInAsync(url), CancellationToken.None));
    }
}
