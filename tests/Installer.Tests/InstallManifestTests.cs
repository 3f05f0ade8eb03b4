using PriteVik.Installer.Services;
using Xunit;

namespace PriteVik.Installer.Tests;

public class InstallManifestTests
{
    [Fact]
    public void UninstallRemovesOnlyTheSafeListedFiles()
    {
        var dir = Directory.CreateTempSubdirectory("manifest-").FullName;
        var outside = Path.Combine(Path.GetTempPath(), "outside.txt");
        InstallManifest.Write(dir, new InstallManifest
        {
            Version = "1.4.2",
            Files = new() { "Solvar.exe", "libs/a.dll", "../x", outside, "bad name?.txt" },
        });

        var read = InstallManifest.Read(dir);

        Assert.NotNull(read);
        Assert.Equal("1.4.2", read.Version);
        Assert.Equal(5, read.Files.Count);
        Assert.Equal(
            new[] { Path.Combine(dir, "Solvar.exe"), Path.Combine(dir, "libs", "a.dll") },
            InstallManifest.SafeTargets(dir, read));

        Assert.Null(InstallManifest.Read(Path.Combine(dir, "missing")));
        File.WriteAllText(Path.Combine(dir, InstallManifest.FileName), "{ not json");
        Assert.Null(InstallManifest.Read(dir));
    }
}
