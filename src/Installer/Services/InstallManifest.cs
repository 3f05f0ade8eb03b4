using System.IO;
using System.Text.Json;
using PriteVik.Shared;

namespace PriteVik.Installer.Services;

/// <summary>
/// The record Setup leaves in the install folder: the installed version and the files it wrote,
/// so the uninstaller removes exactly those.
/// </summary>
public sealed class InstallManifest
{
    public const string FileName = "install_manifest.json";

    public string Version { get; set; } = "";

    /// <summary>Paths relative to the install folder, '/'-separated.</summary>
    public List<string> Files { get; set; } = new();

    /// <summary>Null when the manifest is missing or unreadable.</summary>
    public static InstallManifest? Read(string dir)
    {
        try { return JsonSerializer.Deserialize<InstallManifest>(File.ReadAllText(Path.Combine(dir, FileName))); }
        catch { return null; }
    }

    public static void Write(string dir, InstallManifest manifest) =>
        File.WriteAllText(Path.Combine(dir, FileName),
            JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>
    /// Full paths of the listed files that are safe relative paths and stay inside
    /// <paramref name="dir"/>; any other entry is skipped.
    /// </summary>
    public static IEnumerable<string> SafeTargets(string dir, InstallManifest manifest)
    {
        var root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                   + Path.DirectorySeparatorChar;
        foreach (var rel in manifest.Files)
        {
            if (ReleaseSigning.NormalizePath(rel, Path.GetFileName(rel)) is null) continue;
            var full = Path.GetFullPath(Path.Combine(root, rel));
            if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                yield return full;
        }
    }
}
