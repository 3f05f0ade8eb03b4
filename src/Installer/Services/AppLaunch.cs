using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace PriteVik.Installer.Services;

/// <summary>
/// Launching the installed product. When the current setup/uninstall process runs as
/// administrator, the launch goes through Explorer instead of starting the executable directly.
/// </summary>
public static class AppLaunch
{
    public static bool IsElevated()
    {
        try { using var id = WindowsIdentity.GetCurrent(); return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator); }
        catch { return false; }
    }

    public static void LaunchSolvar(string exePath)
    {
        var folder = Path.GetDirectoryName(exePath) ?? "";
        if (IsElevated())
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "\"" + exePath + "\"",
                WorkingDirectory = folder,
                UseShellExecute = true,
            });
        }
        else
        {
            Process.Start(new ProcessStartInfo { FileName = exePath, WorkingDirectory = folder, UseShellExecute = true });
        }
    }
}
