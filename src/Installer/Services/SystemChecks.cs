using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace PriteVik.Installer.Services;

public static class SystemChecks
{
    public const long RequiredFreeBytes = 300L * 1024 * 1024;
    public const string DotNetDownload = "https://aka.ms/dotnet/10.0/windowsdesktop-runtime-win-x64.exe";
    public const string VcRedistDownload = "https://learn.microsoft.com/cpp/windows/latest-supported-vc-redist";

    public static (bool Ok, string Message) CheckDotNet()
    {
        try
        {
            foreach (var hive in new[] { RegistryHive.LocalMachine })
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                using var key = baseKey.OpenSubKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App");
                if (key == null)
                    continue;

                var versions = key.GetValueNames()
                    .Select(n => n.Trim())
                    .Where(n => Version.TryParse(n.Split('-')[0], out _))
                    .Select(n => Version.Parse(n.Split('-')[0]))
                    .OrderByDescending(v => v)
                    .ToList();
                var highest = versions.FirstOrDefault();
                if (highest is not null)
                    return (highest.Major >= 10, $".NET Desktop runtime {highest} detected");
            }
        }
        catch
        {
            // Fallback below.
        }

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "dotnet",
                Arguments = "--list-runtimes",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(psi);
            if (proc is not null)
            {
                var output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit(10_000);
                var lines = output.Split('\n');
                foreach (var line in lines)
                {
                    var match = System.Text.RegularExpressions.Regex.Match(
                        line,
                        @"Microsoft\.WindowsDesktop\.App\s+(\d+)\.(\d+)\.(\d+)");
                    if (match.Success && int.TryParse(match.Groups[1].Value, out var major))
                    {
                        if (major >= 10)
                            return (true, $".NET Desktop runtime {match.Groups[1]}.{match.Groups[2]}.{match.Groups[3]} detected");
                    }
                }
            }
        }
        catch
        {
            // Catch all and return missing.
        }

        return (false, "missing");
    }

    public static (bool Ok, string Message) CheckVcRedist()
    {
        try
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var vc = key.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64");
                if (vc is not null && Equals(vc.GetValue("Installed"), 1))
                    return (true, $"VC++ redist {vc.GetValue("Version")}");
            }
        }
        catch
        {
        }

        return (false, "missing");
    }

    public static (bool Ok, string Message) CheckDiskSpace(string dir)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(dir));
            if (string.IsNullOrEmpty(root))
                return (false, "invalid path");
            var info = new DriveInfo(root);
            return (info.AvailableFreeSpace >= RequiredFreeBytes,
                Strings.F("dirFree", info.AvailableFreeSpace / 1024 / 1024));
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
