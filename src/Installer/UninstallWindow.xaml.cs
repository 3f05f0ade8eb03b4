using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using PriteVik.Installer.Services;

namespace PriteVik.Installer;

public partial class UninstallWindow : Window
{
    private readonly string _dir;
    private bool _working;
    private string? _cleanupNote;

    public UninstallWindow(string installDir)
    {
        _dir = installDir;
        InitializeComponent();
        Title = Strings.T("uninstall.title");
        ChromeChipText.Text = Strings.T("uninstall.chip");
        UninstallButton.Content = Strings.T("uninstall.confirm");
        CancelButton.Content = Strings.T("close");
        DeleteDataCheck.Content = Strings.T("uninstall.deleteData");
        DeleteDataCheck.IsChecked = false;
        RefreshInfo();
    }
    private void RefreshInfo()
    {
        var m = InstallManifest.Read(_dir);
        InfoText.Text = m == null
            ? Strings.F("uninstall.bodyNoManifest", _dir)
            : Strings.F("uninstall.body", m.Version, _dir);
    }
    private void OnLoaded(object sender, RoutedEventArgs e) => WindowCorners.Round(this);
    private void OnChromeMinimizeClick(object sender, RoutedEventArgs e) => SystemCommands.MinimizeWindow(this);
    private void OnChromeCloseClick(object sender, RoutedEventArgs e) => Close();
    private void OnCancelClick(object sender, RoutedEventArgs e) => Close();
    private async void OnUninstallClick(object sender, RoutedEventArgs e)
    {
        if (_working) return;
        _working = true;
        UninstallButton.IsEnabled = false;
        try
        {
            StatusText.Text = Strings.T("uninstall.working");
            var deleteData = DeleteDataCheck.IsChecked == true;
            await Task.Run(() => DoUninstall(deleteData));
            StatusText.Text = string.IsNullOrWhiteSpace(_cleanupNote) ? Strings.T("uninstall.done") : Strings.T("uninstall.done") + "\n\n" + _cleanupNote;
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource("StatusSuccess");
            UninstallButton.IsEnabled = false;
        }
        catch (Exception ex) { StatusText.Text = Strings.F("errGeneric", ex.Message); StatusText.Foreground = (System.Windows.Media.Brush)FindResource("StatusError"); UninstallButton.IsEnabled = true; }
        finally { _working = false; }
    }
    private void DoUninstall(bool deleteData)
    {
        // Close a running Solvar first — but only if it's the one in THIS folder (leave
        // other installs alone). FileName can be off-limits to other processes; skip those.
        foreach (var p in Process.GetProcessesByName("Solvar"))
        {
            string? running = null;
            try { running = p.MainModule?.FileName; } catch { continue; }
            if (string.IsNullOrEmpty(running) || !IsUnderDir(running, _dir)) continue;
            try
            {
                if (!p.HasExited && p.CloseMainWindow()) p.WaitForExit(15000);
                if (!p.HasExited) throw new IOException(Strings.T("uninstall.closeApp"));
            }
            catch (IOException) { throw; }
            catch { }
        }
        var manifest = InstallManifest.Read(_dir);
        var targets = new List<string>();
        if (manifest != null)
            targets.AddRange(InstallManifest.SafeTargets(_dir, manifest));
        else
        {
            targets.Add(Path.Combine(_dir, "Solvar.exe"));
            targets.Add(Path.Combine(_dir, "Uninstall.exe"));
            targets.Add(Path.Combine(_dir, "install_manifest.json"));
        }
        // Files an update run leaves behind, and the uninstaller's own stay-behind
        // copy, are not listed by name in the manifest.
        targets.Add(Path.Combine(_dir, "Updater.exe"));
        targets.Add(Path.Combine(_dir, "Uninstall.exe"));
        // Put back <file>.bak left by an interrupted update before deleting; doing the reverse would delete the newly installed binary.
        InterruptedSwapRecovery.Recover(_dir);
        foreach (var f in targets)
        {
            try { if (File.Exists(f)) File.Delete(f); } catch { }
            foreach (var suffix in new[] { ".bak", ".prev" })
                try { if (File.Exists(f + suffix)) File.Delete(f + suffix); } catch { }
        }
        foreach (var path in Directory.GetFiles(_dir, "*.invalid-*")) { try { File.Delete(path); } catch { } }
        foreach (var path in Directory.GetFiles(_dir, "update-*.json")) { try { File.Delete(path); } catch { } }
        try { var log = Path.Combine(_dir, "updater.log"); if (File.Exists(log)) File.Delete(log); } catch { }
        var tracking = RegistryService.GetDefenderExclusionTracking(null);
        if (tracking.InstalledBySetup
            && !string.IsNullOrWhiteSpace(tracking.InstallFolder)
            && IsUnderDir(tracking.InstallFolder, _dir))
        {
            try
            {
                var exclusionResult = DefenderService.RemoveExclusion(tracking.InstallFolder);
                var removedOrAlreadyGone = exclusionResult is DefenderExclusionResult.Removed
                    or DefenderExclusionResult.AlreadyGone;
                if (!removedOrAlreadyGone)
                    _cleanupNote = Strings.T("uninstall.defenderNote");
            }
            catch { _cleanupNote = Strings.T("uninstall.defenderNote"); }
        }
        try { ShortcutService.DeleteDesktopShortcut("Solvar"); } catch { }
        try { ShortcutService.DeleteStartMenuFolder(); } catch { }
        RegistryService.Unregister();
        // Optional: also wipe user data. Off by default: re-installing keeps it.
        if (deleteData)
        {
            try
            {
                var dataRoot = ProductPaths.DataRoot;
                if (Directory.Exists(dataRoot)) { Directory.Delete(dataRoot, true); _cleanupNote = Strings.T("uninstall.dataRemoved"); }
            }
            catch { _cleanupNote = Strings.T("uninstall.dataRemovalFailed"); }
        }
        // Remove the manifest, then spawn a detached cmd that waits briefly, then deletes
        // this executable and the install folder if it is now empty.
        try
        {
            var m = Path.Combine(_dir, "install_manifest.json");
            if (File.Exists(m)) File.Delete(m);
            ScheduleSelfDelete();
        }
        catch { }
        Dispatcher.Invoke(Close);
    }
    /// <summary>
    /// The trailing <c>rmdir</c> removes the folder only if it is empty: the user may have
    /// parked their own files in it.
    /// </summary>
    private void ScheduleSelfDelete()
    {
        var psi = CmdSelfDelete.Create(Environment.ProcessPath, _dir, Path.GetTempPath());
        if (psi is null) return;
        try { Process.Start(psi); } catch { }
    }
    internal static bool IsUnderDir(string path, string dir)
    {
        try
        {
            var d = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                      + Path.DirectorySeparatorChar;
            return (Path.GetFullPath(path) + Path.DirectorySeparatorChar).StartsWith(d, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
