using System.Text.Json;
using System.Text.RegularExpressions;
using PriteVik.Installer.Services;
using Xunit;

namespace PriteVik.Installer.Tests;

/// <summary>Rules of the services the wizard and the uninstaller rest on. One class, so the
/// process-wide <see cref="Strings.Current"/> is never changed under another test.</summary>
public class ServiceRulesTests
{
    private static JsonElement ReadJson(string path) => JsonDocument.Parse(File.ReadAllText(path)).RootElement;

    [Fact]
    public void SettingsLanguageChangesOnlyTheLanguage()
    {
        var dir = Directory.CreateTempSubdirectory("settings-").FullName;

        var fresh = Path.Combine(dir, "fresh", "settings.json");
        SettingsWriter.ApplyLanguageTo(fresh, "de");
        Assert.Equal("de", ReadJson(fresh).GetProperty("Visuals").GetProperty("Language").GetString());
        Assert.Equal(2500, ReadJson(fresh).GetProperty("Spam").GetProperty("DelayUs").GetInt32());

        var existing = Path.Combine(dir, "existing.json");
        File.WriteAllText(existing, """{ "Spam": { "DelayUs": 7 }, "Visuals": { "ThemeName": "red", "Language": "en" } }""");
        SettingsWriter.ApplyLanguageTo(existing, "fr");
        var updated = ReadJson(existing);
        Assert.Equal(7, updated.GetProperty("Spam").GetProperty("DelayUs").GetInt32());
        Assert.Equal("red", updated.GetProperty("Visuals").GetProperty("ThemeName").GetString());
        Assert.Equal("fr", updated.GetProperty("Visuals").GetProperty("Language").GetString());

        var noVisuals = Path.Combine(dir, "novisuals.json");
        File.WriteAllText(noVisuals, """{ "Afk": { "IntervalText": "3" } }""");
        SettingsWriter.ApplyLanguageTo(noVisuals, "pl");
        Assert.Equal("3", ReadJson(noVisuals).GetProperty("Afk").GetProperty("IntervalText").GetString());
        Assert.Equal("pl", ReadJson(noVisuals).GetProperty("Visuals").GetProperty("Language").GetString());

        var corrupt = Path.Combine(dir, "corrupt.json");
        File.WriteAllText(corrupt, "{ broken");
        SettingsWriter.ApplyLanguageTo(corrupt, "es");
        Assert.Equal("{ broken", File.ReadAllText(Assert.Single(Directory.GetFiles(dir, "corrupt.json.bak.*"))));
        Assert.Equal("es", ReadJson(corrupt).GetProperty("Visuals").GetProperty("Language").GetString());
        Assert.True(ReadJson(corrupt).TryGetProperty("Trigger", out _));
    }

    [Fact]
    public void InterruptedSwapPutsBackupsBackOnlyWhereTheFileIsMissing()
    {
        var dir = Directory.CreateTempSubdirectory("swap-").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "libs"));
        File.WriteAllText(Path.Combine(dir, "Solvar.exe.bak"), "old exe");
        File.WriteAllText(Path.Combine(dir, "libs", "a.dll.bak"), "old dll");
        File.WriteAllText(Path.Combine(dir, "kept.txt"), "new");
        File.WriteAllText(Path.Combine(dir, "kept.txt.bak"), "old");

        Assert.Equal(2, InterruptedSwapRecovery.Recover(dir));
        Assert.Equal("old exe", File.ReadAllText(Path.Combine(dir, "Solvar.exe")));
        Assert.Equal("old dll", File.ReadAllText(Path.Combine(dir, "libs", "a.dll")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "kept.txt")));
        Assert.True(File.Exists(Path.Combine(dir, "kept.txt.bak")));

        File.WriteAllText(Path.Combine(dir, "orphan.txt.bak"), "only copy");
        Assert.Equal(1, InterruptedSwapRecovery.CleanupStaleBackups(dir));
        Assert.False(File.Exists(Path.Combine(dir, "kept.txt.bak")));
        Assert.True(File.Exists(Path.Combine(dir, "orphan.txt.bak")));
    }

    [Fact]
    public void BuildIdIsReadFromAssemblyMetadataOnly()
    {
        Assert.Equal("test-build-7", BuildIdReader.ReadFrom(typeof(ServiceRulesTests).Assembly.Location));
        var text = Path.GetTempFileName();
        File.WriteAllText(text, "not an assembly");
        Assert.Equal("", BuildIdReader.ReadFrom(text));
        Assert.Equal("", BuildIdReader.ReadFrom(text + ".missing"));
    }

    [Fact]
    public void SelfDeletePassesPathsOnlyAsVariables()
    {
        Assert.Null(CmdSelfDelete.Create("C:\\a\"b\\Uninstall.exe", "C:\\a", "C:\\t"));
        Assert.Null(CmdSelfDelete.Create("C:\\a\\Uninstall.exe", "C:\\100%", "C:\\t"));

        var psi = CmdSelfDelete.Create("C:\\Apps & Co\\Uninstall.exe", "C:\\Apps & Co", "C:\\t");
        Assert.NotNull(psi);
        Assert.Equal("cmd.exe", psi.FileName);
        Assert.Equal(CmdSelfDelete.Arguments, psi.Arguments);
        Assert.Equal("C:\\Apps & Co\\Uninstall.exe", psi.Environment[CmdSelfDelete.SelfVariable]);
        Assert.Equal("C:\\Apps & Co", psi.Environment[CmdSelfDelete.DirVariable]);
    }

    [Fact]
    public void WizardMovesThroughTheStagesInOrder()
    {
        var forward = new[] { WizardStage.Language, WizardStage.Login, WizardStage.Security, WizardStage.Settings };
        for (var i = 0; i < forward.Length - 1; i++)
        {
            Assert.Equal(forward[i + 1], WizardNav.Next(forward[i]));
            Assert.Equal(forward[i], WizardNav.Back(forward[i + 1]));
        }
        Assert.Equal(WizardStage.Settings, WizardNav.Next(WizardStage.Settings));
        Assert.Equal(WizardStage.Language, WizardNav.Back(WizardStage.Language));

        Assert.False(WizardNav.NextEnabled(WizardStage.Login, true, true, signedIn: false));
        Assert.True(WizardNav.NextEnabled(WizardStage.Login, false, false, signedIn: true));
        Assert.False(WizardNav.NextEnabled(WizardStage.Settings, termsAccepted: false, dirValid: true));
        Assert.False(WizardNav.NextEnabled(WizardStage.Settings, termsAccepted: true, dirValid: false));
        Assert.True(WizardNav.NextEnabled(WizardStage.Settings, termsAccepted: true, dirValid: true));
        Assert.False(WizardNav.NextEnabled(WizardStage.Installing, true, true, true));

        Assert.Equal(new[] { WizardStage.Settings },
            Enum.GetValues<WizardStage>().Where(WizardNav.IsInstallAction));
    }

    [Fact]
    public void StringsFallBackToEnglishThenToTheKey()
    {
        try
        {
            Strings.Current = "uk";
            Assert.Equal("Sign in to Solvar", Strings.T("login.title"));
            Assert.Equal("no.such.key", Strings.T("no.such.key"));
            Strings.Current = "xx";
            Assert.Equal("Next", Strings.T("next"));
            Strings.Current = "en";
            Assert.Equal("Solvar {0} was installed to:\n{1}", Strings.F("finishBody", "1.0"));

            var disk = SystemChecks.CheckDiskSpace(Path.GetTempPath());
            Assert.True(disk.Ok);
            Assert.Matches(new Regex("^\\d+ MB free$"), disk.Message);
        }
        finally { Strings.Current = "en"; }
    }

    [Fact]
    public void DefenderRefusesBroadExclusions()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        Assert.True(DefenderService.IsBroadExclusionPath("C:\\"));
        Assert.True(DefenderService.IsBroadExclusionPath("C:\\Users"));
        Assert.True(DefenderService.IsBroadExclusionPath(profile));
        Assert.False(DefenderService.IsBroadExclusionPath(Path.Combine(profile, "Apps", "Solvar")));
    }
}
