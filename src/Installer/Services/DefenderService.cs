using System.IO;
using System.Management;
using System.Security.Principal;

namespace PriteVik.Installer.Services;

public static class DefenderService
{
    private const string DefenderWmiNamespace = @"root\Microsoft\Windows\Defender";
    private const string SecurityCenter2Namespace = @"root\SecurityCenter2";

    public static bool IsDefenderPresent()
    {
        try
        {
            using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var service = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\WinDefend");
            return service != null;
        }
        catch { return false; }
    }

    public static bool IsElevated()
    {
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    public static List<string> GetThirdPartyProducts()
    {
        var products = new List<string>();
        try
        {
            using var searcher = new ManagementObjectSearcher(
                new ManagementScope(SecurityCenter2Namespace),
                new ObjectQuery("SELECT displayName FROM AntiVirusProduct"));

            foreach (ManagementObject mo in searcher.Get())
            {
                var name = (mo["displayName"] as string ?? string.Empty).Trim();
                if (name.Length == 0) continue;
                if (name.Contains("Defender", StringComparison.OrdinalIgnoreCase)) continue;
                if (name.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)) continue;
                products.Add(name);
            }
        }
        catch { }
        return products.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static List<string> GetExclusionPaths()
    {
        var paths = new List<string>();
        try
        {
            using var searcher = new ManagementObjectSearcher(
                new ManagementScope(DefenderWmiNamespace),
                new ObjectQuery("SELECT ExclusionPath FROM MSFT_MpPreference"));

            foreach (ManagementObject mo in searcher.Get())
            {
                if (mo["ExclusionPath"] is string[] single)
                    paths.AddRange(single);
                else if (mo["ExclusionPath"] is string text && !string.IsNullOrWhiteSpace(text))
                    paths.Add(text);
            }
        }
        catch { }
        return paths;
    }

    private static bool IsExcluded(string path)
    {
        var normalized = NormalizePath(path);
        if (normalized.Length == 0) return false;
        return GetExclusionPaths()
            .Any(p => { try { return NormalizePath(p).Equals(normalized, StringComparison.OrdinalIgnoreCase); } catch { return false; } });
    }

    public static bool IsBroadExclusionPath(string path)
    {
        var normalized = NormalizePath(path);
        if (normalized.Length == 0) return true;
        if (normalized.Length <= 3 && normalized[1] == ':') return true;
        if (normalized.Equals(@"C:\Users", StringComparison.OrdinalIgnoreCase)) return true;

        foreach (var broadPath in KnownBroadPaths())
        {
            if (broadPath.Length == 0) continue;
            if (normalized.Equals(NormalizePath(broadPath), StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private static IEnumerable<string> KnownBroadPaths()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        yield return profile;
        yield return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        yield return System.IO.Path.Combine(profile, "Downloads");
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        yield return System.IO.Path.GetTempPath();
    }

    public static DefenderExclusionResult AddExclusion(string installFolder)
    {
        if (!IsDefenderPresent()) return DefenderExclusionResult.DefenderUnavailable;
        if (IsBroadExclusionPath(installFolder)) return DefenderExclusionResult.BroadPathRejected;
        if (IsExcluded(installFolder)) return DefenderExclusionResult.AlreadyPresent;
        if (!IsElevated()) return DefenderExclusionResult.RequiresAdministrator;

        try
        {
            var scope = new ManagementScope(DefenderWmiNamespace);
            scope.Connect();
            using var prefClass = new ManagementClass(scope, new ManagementPath("MSFT_MpPreference"), null);
            using var inParams = prefClass.GetMethodParameters("Add");
            inParams["ExclusionPath"] = new[] { installFolder };
            using var outParams = prefClass.InvokeMethod("Add", inParams, null);
            if (outParams != null && outParams["ReturnValue"] is uint ret)
                return ret == 0 ? DefenderExclusionResult.Added : DefenderExclusionResult.Failed;
            return DefenderExclusionResult.Failed;
        }
        catch (ManagementException)
        {
            return DefenderExclusionResult.RequiresAdministrator;
        }
        catch (UnauthorizedAccessException)
        {
            return DefenderExclusionResult.RequiresAdministrator;
        }
        catch
        {
            return DefenderExclusionResult.Failed;
        }
    }

    /// <param name="installFolder">The same path the matching <see cref="AddExclusion"/> call
    /// used. Defender exclusions are an exact-string set, so there is nothing else to identify
    /// an entry by.</param>
    public static DefenderExclusionResult RemoveExclusion(string installFolder)
    {
        if (!IsDefenderPresent()) return DefenderExclusionResult.DefenderUnavailable;
        if (!IsElevated()) return DefenderExclusionResult.RequiresAdministrator;
        if (!IsExcluded(installFolder)) return DefenderExclusionResult.AlreadyGone;

        try
        {
            var scope = new ManagementScope(DefenderWmiNamespace);
            scope.Connect();
            using var prefClass = new ManagementClass(scope, new ManagementPath("MSFT_MpPreference"), null);
            using var inParams = prefClass.GetMethodParameters("Remove");
            inParams["ExclusionPath"] = new[] { installFolder };
            using var outParams = prefClass.InvokeMethod("Remove", inParams, null);
            if (outParams != null && outParams["ReturnValue"] is uint ret)
                return ret == 0 ? DefenderExclusionResult.Removed : DefenderExclusionResult.Failed;
            return DefenderExclusionResult.Failed;
        }
        catch (ManagementException)
        {
            return DefenderExclusionResult.RequiresAdministrator;
        }
        catch (UnauthorizedAccessException)
        {
            return DefenderExclusionResult.RequiresAdministrator;
        }
        catch
        {
            return DefenderExclusionResult.Failed;
        }
    }

    public static bool IsSuccessfulAdd(DefenderExclusionResult result) =>
        result == DefenderExclusionResult.Added || result == DefenderExclusionResult.AlreadyPresent;

    public static string DescribeResult(DefenderExclusionResult result) => result switch
    {
        DefenderExclusionResult.Added => Strings.T("avExclAdded"),
        DefenderExclusionResult.AlreadyPresent => Strings.T("avExclAlready"),
        DefenderExclusionResult.RequiresAdministrator => Strings.T("avExclNeedAdmin"),
        DefenderExclusionResult.BroadPathRejected => Strings.T("avExclBroad"),
        DefenderExclusionResult.DefenderUnavailable => Strings.T("avExclNoDefender"),
        DefenderExclusionResult.AlreadyGone => Strings.T("avExclNotPresent"),
        DefenderExclusionResult.Removed => Strings.T("avExclRemoved"),
        _ => Strings.T("avExclFailedMsg")
    };

    private static string NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        var normalized = path.Trim();
        while (normalized.EndsWith(Path.DirectorySeparatorChar) || normalized.EndsWith(Path.AltDirectorySeparatorChar))
        {
            if (normalized.EndsWith(@":\"))
                break;
            normalized = normalized[.. ^1];
        }
        return normalized;
    }
}
