using Microsoft.Win32;

namespace PriteVik.Installer.Services;

/// <summary>Writes Programs &amp; Features entry under HKCU.</summary>
public static class RegistryService
{
    public const string UninstallKeyPath =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Solvar";

    public sealed record Registration(
        string DisplayName,
        string DisplayVersion,
        string Publisher,
        string InstallLocation,
        string DisplayIcon,
        string UninstallString,
        int EstimatedSizeKb);

    public static void Register(Registration reg, string? keyPath = null)
    {
        var path = keyPath ?? UninstallKeyPath;
        using var key = Registry.CurrentUser.CreateSubKey(path)
            ?? throw new InvalidOperationException("Cannot open uninstall registry key.");

        key.SetValue("DisplayName", reg.DisplayName, RegistryValueKind.String);
        key.SetValue("DisplayVersion", reg.DisplayVersion, RegistryValueKind.String);
        key.SetValue("Publisher", reg.Publisher, RegistryValueKind.String);
        key.SetValue("InstallLocation", reg.InstallLocation, RegistryValueKind.String);
        key.SetValue("DisplayIcon", reg.DisplayIcon, RegistryValueKind.String);
        key.SetValue("UninstallString", reg.UninstallString, RegistryValueKind.String);
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        key.SetValue("EstimatedSize", reg.EstimatedSizeKb, RegistryValueKind.DWord);
    }

    public static Registration? Read(string? keyPath = null)
    {
        var path = keyPath ?? UninstallKeyPath;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(path);
            if (key is null)
                return null;

            var displayName = key.GetValue("DisplayName") as string;
            if (string.IsNullOrWhiteSpace(displayName))
                return null;

            return new Registration(
                displayName,
                key.GetValue("DisplayVersion") as string ?? "",
                key.GetValue("Publisher") as string ?? "",
                key.GetValue("InstallLocation") as string ?? "",
                key.GetValue("DisplayIcon") as string ?? "",
                key.GetValue("UninstallString") as string ?? "",
                key.GetValue("EstimatedSize") is int estimatedSize ? estimatedSize : 0);
        }
        catch
        {
            return null;
        }
    }

    public static void Unregister(string? keyPath = null)
    {
        var path = keyPath ?? UninstallKeyPath;
        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(path, throwOnMissingSubKey: false);
        }
        catch
        {
            /* ignore */
        }
    }

    public const string DefenderExclusionInstalledBySetup = "DefenderExclusionInstalledBySetup";
    public const string DefenderExclusionPathValue = "DefenderExclusionPath";

    public sealed record DefenderExclusionTracking(bool InstalledBySetup, string? InstallFolder);

    /// <summary>Records whether Setup added the Defender folder exclusion; uninstall only removes if this is true.</summary>
    public static void SetDefenderExclusionTracking(bool installedBySetup, string? installFolder, string? keyPath = null)
    {
        var path = keyPath ?? UninstallKeyPath;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(path);
            if (key is null)
                return;

            key.SetValue(DefenderExclusionInstalledBySetup, installedBySetup ? 1 : 0, RegistryValueKind.DWord);
            if (installedBySetup && !string.IsNullOrWhiteSpace(installFolder))
                key.SetValue(DefenderExclusionPathValue, installFolder!, RegistryValueKind.String);
            else
                key.DeleteValue(DefenderExclusionPathValue, throwOnMissingValue: false);
        }
        catch
        {
            /* ignore */
        }
    }

    public static DefenderExclusionTracking GetDefenderExclusionTracking(string? keyPath = null)
    {
        var path = keyPath ?? UninstallKeyPath;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(path);
            if (key is null)
                return new DefenderExclusionTracking(false, null);

            var installedBySetup = key.GetValue(DefenderExclusionInstalledBySetup) is int flag && flag != 0;
            var folder = key.GetValue(DefenderExclusionPathValue) as string;
            if (string.IsNullOrWhiteSpace(folder))
                folder = null;
            return new DefenderExclusionTracking(installedBySetup, folder);
        }
        catch
        {
            return new DefenderExclusionTracking(false, null);
        }
    }
}
