using System.IO;

namespace PriteVik.Installer.Services;

/// <summary>
/// Reads the uninstaller executable embedded as a manifest resource.
/// Returns null when it is absent or empty.
/// </summary>
public static class EmbeddedUninstaller
{
    public const string ResourceName = "SolvarUninstaller.exe";

    public static byte[]? TryRead()
    {
        try
        {
            using var stream = typeof(EmbeddedUninstaller).Assembly.GetManifestResourceStream(ResourceName);
            if (stream is null) return null;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.Length == 0 ? null : ms.ToArray();
        }
        catch { return null; }
    }
}
