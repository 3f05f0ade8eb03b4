using System.IO;

namespace PriteVik.Installer.Services;

/// <summary>Restores <c>*.bak</c> after an interrupted MainTerminal self-update swap.</summary>
public static class InterruptedSwapRecovery
{
    public const string BackupSuffix = ".bak";

    /// <summary>Deletes <c>*.bak</c> when the target file already exists (swap completed, cleanup did not run).</summary>
    public static int CleanupStaleBackups(string dir)
    {
        int removed = 0;
        try
        {
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                return 0;

            foreach (string path in Directory.EnumerateFiles(dir, "*" + BackupSuffix, SearchOption.AllDirectories))
            {
                try
                {
                    string? target = path[..^BackupSuffix.Length];
                    if (string.IsNullOrEmpty(target))
                        continue;
                    if (!File.Exists(target))
                        continue;
                    File.Delete(path);
                    removed++;
                }
                catch
                {
                    /* ignore per-file */
                }
            }
        }
        catch
        {
            /* ignore */
        }
        return removed;
    }

    /// <summary>Moves <c>*.bak</c> back when the original file is missing.</summary>
    public static int Recover(string dir)
    {
        int recovered = 0;
        try
        {
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                return 0;

            foreach (string path in Directory.EnumerateFiles(dir, "*" + BackupSuffix, SearchOption.AllDirectories))
            {
                try
                {
                    string? target = path[..^BackupSuffix.Length];
                    if (string.IsNullOrEmpty(target))
                        continue;
                    if (File.Exists(target))
                        continue;

                    string? parent = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(parent))
                        Directory.CreateDirectory(parent);
                    File.Move(path, target);
                    recovered++;
                }
                catch
                {
                    /* ignore per-file */
                }
            }
        }
        catch
        {
            /* ignore */
        }
        return recovered;
    }
}
