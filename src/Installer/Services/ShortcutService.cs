using System.IO;

namespace PriteVik.Installer.Services;

public static class ShortcutService
{
    public static void CreateDesktopShortcut(string targetExe, string name = "Solvar", string? directory = null)
    {
        var desktop = directory ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        Directory.CreateDirectory(desktop);
        var linkPath = Path.Combine(desktop, name + ".lnk");
        CreateShortcut(linkPath, targetExe, "Solvar");
    }

    public static string StartMenuFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Solvar");

    public static void CreateStartMenuShortcuts(string targetExe, string uninstallExe, string? folder = null)
    {
        var dir = folder ?? StartMenuFolder;
        Directory.CreateDirectory(dir);
        CreateShortcut(Path.Combine(dir, "Solvar.lnk"), targetExe, "Solvar");
        if (File.Exists(uninstallExe))
            CreateShortcut(Path.Combine(dir, "Uninstall.lnk"), uninstallExe, "Uninstall Solvar");
    }

    public static void DeleteDesktopShortcut(string name = "Solvar", string? directory = null)
    {
        try
        {
            var desktop = directory ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var link = Path.Combine(desktop, name + ".lnk");
            if (File.Exists(link))
                File.Delete(link);
        }
        catch
        {
            // intentionally ignored
        }
    }

    public static void DeleteStartMenuFolder(string? folder = null)
    {
        try
        {
            var dir = folder ?? StartMenuFolder;
            foreach (var file in new[] { "Solvar.lnk", "Uninstall.lnk" })
            {
                var link = Path.Combine(dir, file);
                if (File.Exists(link))
                    File.Delete(link);
            }
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        }
        catch
        {
            // intentionally ignored
        }
    }

    private static void CreateShortcut(string linkPath, string targetExe, string description)
    {
        var t = Type.GetTypeFromProgID("WScript.Shell")
                ?? throw new InvalidOperationException("Windows Script Host is unavailable.");
        dynamic shell = Activator.CreateInstance(t)
                        ?? throw new InvalidOperationException("Windows Script Host is unavailable.");
        try
        {
            dynamic shortcut = shell.CreateShortcut(linkPath);
            try
            {
                shortcut.TargetPath = targetExe;
                shortcut.WorkingDirectory = Path.GetDirectoryName(targetExe) ?? "";
                shortcut.IconLocation = targetExe + ",0";
                shortcut.Description = description;
                shortcut.Save();
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
            }
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
    }
}
