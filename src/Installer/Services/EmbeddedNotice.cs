using System.IO;

namespace PriteVik.Installer.Services;

/// <summary>
/// Reads the embedded legal text by its resource name.
/// </summary>
public static class EmbeddedNotice
{
    public const string EulaResourceName = "SOLVAR_EULA.txt";
    public const string LicenceResourceName = "SOLVAR_LICENSE.txt";
    public const string EulaFileName = "EULA.txt";
    public const string LicenceFileName = "LICENSE.txt";

    /// <summary>Null if absent or empty, so callers can omit or fall back gracefully.</summary>
    public static string? TryReadText(string resourceName)
    {
        try
        {
            using var s = typeof(EmbeddedNotice).Assembly.GetManifestResourceStream(resourceName);
            if (s is null) return null;
            using var reader = new StreamReader(s);
            var text = reader.ReadToEnd();
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
        catch { return null; }
    }

    /// <summary>Writes whichever notices are embedded into <paramref name="dir"/>; returns written file names.</summary>
    public static IReadOnlyList<string> WriteAll(string dir)
    {
        var written = new List<string>();
        foreach (var (res, file) in new[] { (EulaResourceName, EulaFileName), (LicenceResourceName, LicenceFileName) })
        {
            var text = TryReadText(res);
            if (text is null) continue;
            File.WriteAllText(Path.Combine(dir, file), text);
            written.Add(file);
        }
        return written;
    }
}
