using System.Diagnostics;

namespace PriteVik.Installer.Services;

/// <summary>
/// Deferred self-delete launched by the uninstaller. Both paths travel as quoted CMD
/// environment variables, never as script text: a folder containing apostrophes or ampersands
/// then cannot reinterpret the command line. Values containing quotes or percent signs are refused.
/// </summary>
public static class CmdSelfDelete
{
    public const string SelfVariable = "SOLVAR_SELF";
    public const string DirVariable = "SOLVAR_DIR";
    public const string Arguments = "/C timeout /t 2 /nobreak >nul & del /f /q \"%SOLVAR_SELF%\" & rmdir \"%SOLVAR_DIR%\" 2>nul";

    public static bool IsSafeForCmdVariable(string value) =>
        !string.IsNullOrEmpty(value) && value.IndexOf('"') < 0 && value.IndexOf('%') < 0;

    public static ProcessStartInfo? Create(string? selfPath, string installDir, string workingDirectory)
    {
        if (!IsSafeForCmdVariable(selfPath!) || !IsSafeForCmdVariable(installDir))
            return null;

        var psi = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = Arguments,
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
#pragma warning disable CA1416
        psi.Environment[SelfVariable] = selfPath!;
        psi.Environment[DirVariable] = installDir;
#pragma warning restore CA1416
        return psi;
    }
}
