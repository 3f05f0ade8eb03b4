using System.IO;
using System.Runtime.InteropServices;

namespace PriteVik.Installer;

public partial class App : System.Windows.Application
{
    public static string? InitialDir { get; private set; }
    public static string? InitialLang { get; private set; }
    public static string ApiBaseUrl { get; private set; } = "https://api.pritevik.com/";

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);

        DispatcherUnhandledException += (_, args) =>
        {
            try
            {
                var logPath = Path.Combine(Path.GetTempPath(), "SolvarInstaller.error.log");
                File.AppendAllText(logPath, $"[{DateTime.Now:O}] {args.Exception}\n");
            }
            catch { /* ignore logging failures */ }

            System.Windows.MessageBox.Show(
                "Solvar Installer encountered a startup error. Details were written to %TEMP%\\SolvarInstaller.error.log.",
                "Solvar Installer",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            args.Handled = true;
            Shutdown(1);
        };

        for (var i = 0; i < e.Args.Length; i++)
        {
            if (e.Args[i] == "--dir" && i + 1 < e.Args.Length)
                InitialDir = e.Args[++i].Trim('"');
            else if (e.Args[i] == "--lang" && i + 1 < e.Args.Length)
                InitialLang = e.Args[++i];
            else if (e.Args[i] == "--api" && i + 1 < e.Args.Length)
                ApiBaseUrl = e.Args[++i];
        }
        if (InitialLang != null) Strings.Current = InitialLang;

        if (e.Args.Contains("--uninstall"))
        {
            var exePath = Environment.ProcessPath ?? "";
            var installedDir = string.IsNullOrEmpty(exePath)
                ? Environment.CurrentDirectory
                : Path.GetDirectoryName(exePath) ?? Environment.CurrentDirectory;

            var uninstall = new UninstallWindow(installedDir);
            MainWindow = uninstall;
            uninstall.Show();
            return;
        }

        var wizard = new MainWindow();
        MainWindow = wizard;
        wizard.Show();
    }
}
