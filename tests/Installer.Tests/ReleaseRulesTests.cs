using System.Security.Cryptography;
using PriteVik.Shared;
using Xunit;
using ManifestFile = PriteVik.Shared.ReleaseSigning.ManifestFile;

namespace PriteVik.Installer.Tests;

public class ReleaseRulesTests
{
    private const string Version = "1.2.0";
    private const string ReleaseId = "9b1d6f2a-0000-4000-8000-000000000002";
    private const string BuildId = "build-1";
    private static readonly string HashA = new('a', 64);
    private static readonly string HashB = new('b', 64);
    private static readonly ManifestFile[] Files =
        { new("Solvar.exe", "Solvar.exe", HashA), new("a.dll", "libs/a.dll", HashB) };

    private static string SignedManifest(ECDsa key, ManifestFile[] files) =>
        ReleaseSigning.BuildManifestJson(Version, ReleaseId, BuildId, files,
            ReleaseSigning.Sign(key, ReleaseSigning.BuildCanonical(Version, ReleaseId, BuildId, files)));

    /// <summary>VerifyRelease disposes the anchor it is given, so each check gets its own.</summary>
    private static ECDsa Anchor(ECDsa key) =>
        ReleaseSigning.CreatePublicKeyFromBase64(Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));

    [Fact]
    public void ReleaseVerificationAcceptsOnlyTheSignedRelease()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var json = SignedManifest(key, Files);
        string? Check(string manifest, IEnumerable<ManifestFile> fetched, string version = Version,
            string releaseId = ReleaseId, string expectedBuild = BuildId) =>
            ReleaseSigning.VerifyRelease(manifest, version, releaseId, fetched, Anchor(key), expectedBuild);

        Assert.Null(Check(json, Files));
        Assert.Equal("file-set-mismatch", Check(json, new[] { Files[0], Files[1] with { Sha256 = new string('c', 64) } }));
        Assert.Equal("file-set-mismatch", Check(json, Files.Append(new ManifestFile("x.dll", "x.dll", HashA))));
        Assert.Equal("bad-signature", Check(SignedManifest(otherKey, Files), Files));
        Assert.Equal("version-mismatch", Check(json, Files, version: "1.3.0"));
        Assert.Equal("identity-mismatch", Check(json, Files, releaseId: Guid.NewGuid().ToString()));
        Assert.Equal("build-mismatch", Check(json, Files, expectedBuild: "build-2"));
        var escaping = new[] { Files[0], new ManifestFile("a.dll", "../a.dll", HashB) };
        Assert.Equal("entries-invalid:bad-path", Check(SignedManifest(key, escaping), escaping));
        Assert.Equal("malformed", Check("{ \"version\": ", Files));
    }

    [Fact]
    public void SecureFloorTakesOnlyWellFormedVersionsAtOrAboveTheBuildFloor()
    {
        Assert.True(ReleaseSecurityPolicy.TryNormalizeVersion("v1.2", out var shortVersion));
        Assert.Equal(new Version(1, 2, 0, 0), shortVersion);
        Assert.True(ReleaseSecurityPolicy.TryNormalizeVersion("1.2.3.4", out _));
        foreach (var bad in new[] { "1", "1..2", "1.-2", "1.2.3.4.5" })
            Assert.False(ReleaseSecurityPolicy.TryNormalizeVersion(bad, out _), bad);

        Assert.True(ReleaseSecurityPolicy.IsVersionAtOrAboveSecureFloor("1.0.0"));
        Assert.False(ReleaseSecurityPolicy.IsVersionAtOrAboveSecureFloor("0.9"));
    }
}
