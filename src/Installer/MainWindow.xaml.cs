using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using PriteVik.Installer.Services;
using PriteVik.Shared;

namespace PriteVik.Installer;

/// <summary>The setup wizard: Language, Login, Security, Settings, Installing, Finish.</summary>
public partial class MainWindow : Window
{
    private readonly InstallerAuthClient _auth =
        new(App.ApiBaseUrl, new SessionTokenStore(ProductPaths.DataFile("auth-tokens.dat")));
    private readonly ReleaseApi _api = new(App.ApiBaseUrl);
    /// <summary>Status lines and how to word them again when the language changes.</summary>
    private readonly Dictionary<TextBlock, Action> _said = new();
    private WizardStage _stage = WizardStage.Language;
    private string _folder;
    private bool _folderValid;
    private bool _loginEntered;
    private bool _securityEntered;
    private CancellationTokenSource? _installCts;
    private DefenderExclusionResult _exclusion = DefenderExclusionResult.NotAttempted;
    private string _version = "";
    private string _solvarExe = "";

    public MainWindow()
    {
        InitializeComponent();
        var registered = RegistryService.Read()?.InstallLocation;
        _folder = App.InitialDir
                  ?? (string.IsNullOrWhiteSpace(registered) ? null : registered)
                  ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Solvar");
        DotNetLink.NavigateUri = new Uri(SystemChecks.DotNetDownload);
        VcLink.NavigateUri = new Uri(SystemChecks.VcRedistDownload);
        foreach (var (_, name) in Strings.Languages) LanguageList.Items.Add(name);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        WindowCorners.Round(this);
        LanguageList.SelectedIndex = Array.FindIndex(Strings.Languages,
            l => l.Code.Equals(Strings.Current, StringComparison.OrdinalIgnoreCase));
        FolderBox.Text = _folder;
        SetTexts();
        ShowStage(WizardStage.Language);
        RunPreparation();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _installCts?.Cancel();
        _auth.Dispose();
    }

    private void SetTexts()
    {
        Title = Strings.T("title");
        ChromeChipText.Text = Strings.T("chromeChip");
        StepLegendText.Text = Strings.T("step.legend");
        StepLanguageText.Text = Strings.T("step.language");
        StepAccountText.Text = Strings.T("step.account");
        StepSecurityText.Text = Strings.T("step.security");
        StepInstallText.Text = Strings.T("step.install");
        StepDoneText.Text = Strings.T("step.done");
        BackButton.Content = Strings.T("back");
        CancelButton.Content = Strings.T("cancel");

        WelcomeTagText.Text = Strings.T("welcome.tag");
        LangTitleText.Text = Strings.T("langTitle");
        WelcomeLangText.Text = Strings.T("welcome.lang");
        LangHintText.Text = Strings.T("langHint");
        PreparingText.Text = Strings.T("preparing");
        PrepRetryButton.Content = Strings.T("retry");
        DotNetLinkRun.Text = Strings.F("getIt", SystemChecks.DotNetDownload);
        VcLinkRun.Text = Strings.F("getIt", SystemChecks.VcRedistDownload);

        LoginTitleText.Text = Strings.T("login.title");
        LoginSubtitleText.Text = Strings.T("login.subtitle");
        EmailLabel.Text = Strings.T("login.email");
        PasswordLabel.Text = Strings.T("login.password");
        LoginButton.Content = Strings.T("login.button");
        ReauthButton.Content = Strings.T("login.reauth");
        ChangeAccountButton.Content = Strings.T("login.changeAccount");
        NoAccountRun.Text = Strings.T("login.noAccount") + " ";
        RegisterRun.Text = Strings.T("login.register");
        LoginTermsRun.Text = Strings.T("login.terms");
        LoginPrivacyRun.Text = Strings.T("login.privacy");

        AvTitleText.Text = Strings.T("avTitle");
        AvBodyText.Text = Strings.T("avBody");
        ExclusionCheck.Content = Strings.T("avAddExclusion");
        AvExplainText.Text = Strings.T("avExclusionExplain");
        ElevateButton.Content = Strings.T("elevate");
        AvNoteText.Text = Strings.T("avNote");

        DirTitleText.Text = Strings.T("dirTitle");
        DirHintText.Text = Strings.T("dirHint");
        WelcomeDirText.Text = Strings.T("welcome.dir");
        BrowseButton.Content = Strings.T("dirBrowse");
        OptTitleText.Text = Strings.T("optTitle");
        DesktopCheck.Content = Strings.T("optDesktop");
        ShortcutsText.Text = Strings.T("welcome.shortcuts");
        OptSummaryText.Text = Strings.T("optSummary");
        TermsPrefixRun.Text = Strings.T("terms.agreePrefix");
        TermsPrivacyRun.Text = Strings.T("terms.privacy");
        TermsAndRun.Text = Strings.T("terms.agreeAnd");
        TermsTermsRun.Text = Strings.T("terms.terms");
        TermsSuffixRun.Text = Strings.T("terms.agreeSuffix");

        InstallRetryButton.Content = Strings.T("retry");
        InstallElevateButton.Content = Strings.T("elevate");

        FinishTitleText.Text = Strings.T("finishTitle");
        FinishAutoText.Text = Strings.T("finish.auto");
        FinishManualText.Text = Strings.T("finish.manual");
        LaunchButton.Content = Strings.T("launch");
        FinishButton.Content = Strings.T("finish.go");

        foreach (var say in _said.Values) say();
        UpdateNav();
    }

    /// <summary>Shows a status line, worded again on every language change, in the named brush.</summary>
    private void Say(TextBlock block, Func<string> text, string? brush = null)
    {
        _said[block] = () => block.Text = text();
        _said[block]();
        if (brush is null) block.ClearValue(TextBlock.ForegroundProperty);
        else block.Foreground = (System.Windows.Media.Brush)FindResource(brush);
    }

    private static Visibility Vis(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    private void ShowStage(WizardStage stage)
    {
        _stage = stage;
        LanguagePanel.Visibility = Vis(stage == WizardStage.Language);
        LoginPanel.Visibility = Vis(stage == WizardStage.Login);
        SecurityPanel.Visibility = Vis(stage == WizardStage.Security);
        SettingsPanel.Visibility = Vis(stage == WizardStage.Settings);
        InstallingPanel.Visibility = Vis(stage == WizardStage.Installing);
        FinishPanel.Visibility = Vis(stage == WizardStage.Finish);
        UpdateNav();
        if (stage == WizardStage.Login && !_loginEntered)
        {
            _loginEntered = true;
            if (_auth.HasSavedSession) RestoreSession();
        }
        if (stage == WizardStage.Security && !_securityEntered)
        {
            _securityEntered = true;
            CheckSecurity();
        }
    }

    private void UpdateNav()
    {
        BackButton.Visibility = Vis(WizardNav.BackVisible(_stage));
        NextButton.Visibility = Vis(WizardNav.NextVisible(_stage));
        NextButton.IsEnabled = WizardNav.NextEnabled(_stage, TermsCheck.IsChecked == true, _folderValid, _auth.IsSignedIn);
        NextButton.Content = Strings.T(WizardNav.IsInstallAction(_stage) ? "install" : "next");
        var current = _stage switch
        {
            WizardStage.Language => StepLanguageText,
            WizardStage.Login => StepAccountText,
            WizardStage.Security => StepSecurityText,
            WizardStage.Finish => StepDoneText,
            _ => StepInstallText
        };
        foreach (var step in new[] { StepLanguageText, StepAccountText, StepSecurityText, StepInstallText, StepDoneText })
            step.FontWeight = step == current ? FontWeights.Bold : FontWeights.Normal;
    }

    private void OnChromeMinimizeClick(object sender, RoutedEventArgs e) => SystemCommands.MinimizeWindow(this);
    private void OnChromeCloseClick(object sender, RoutedEventArgs e) => CancelOrClose();
    private void OnCancelClick(object sender, RoutedEventArgs e) => CancelOrClose();
    private void OnBackClick(object sender, RoutedEventArgs e) => ShowStage(WizardNav.Back(_stage));
    private void OnNextClick(object sender, RoutedEventArgs e)
    {
        if (WizardNav.IsInstallAction(_stage)) StartInstall();
        else ShowStage(WizardNav.Next(_stage));
    }
    private void CancelOrClose()
    {
        if (_installCts is not null) _installCts.Cancel();
        else Close();
    }

    private void OnNavigate(object sender, RequestNavigateEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); } catch { }
        e.Handled = true;
    }

    // ---- Language stage ----

    private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LanguageList.SelectedIndex < 0) return;
        Strings.Current = Strings.Languages[LanguageList.SelectedIndex].Code;
        SetTexts();
    }

    private void OnPrepRetryClick(object sender, RoutedEventArgs e) => RunPreparation();

    private async void RunPreparation()
    {
        PrepRetryButton.Visibility = Visibility.Collapsed;
        Say(PrepDoneText, () => "");
        Say(PrepApiText, () => Strings.T("prepApi"));
        var apiOk = true;
        try
        {
            await _api.CheckApiAsync(CancellationToken.None);
            var info = await _api.GetInfoAsync(CancellationToken.None);
            if (info is not null)
            {
                Say(VersionText, () => Strings.F("welcome.version", info.Version));
                VersionText.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex)
        {
            apiOk = false;
            Say(PrepApiText, () => Strings.T("prepApi") + "\n" + Strings.F("errNetwork", ex.Message), "StatusError");
        }

        Say(PrepRuntimeText, () => Strings.T("prepRuntime"));
        ShowRequirement(DotNetText, DotNetLinkText, "reqDotNet", await Task.Run(SystemChecks.CheckDotNet));
        ShowRequirement(VcText, VcLinkText, "reqVc", await Task.Run(SystemChecks.CheckVcRedist));

        var disk = FolderCheck();
        Say(PrepDiskText, () => Strings.T("prepDisk") + "\n" + FolderCheck().Text, disk.Ok ? null : "StatusError");
        Say(PrepDoneText, () => Strings.T("prepDone"));
        PrepRetryButton.Visibility = Vis(!apiOk);
    }

    private void ShowRequirement(TextBlock line, TextBlock link, string nameKey, (bool Ok, string Message) check)
    {
        Say(line, () => check.Ok
            ? Strings.F("okPresent", Strings.T(nameKey))
            : Strings.F("reqMissing", Strings.T(nameKey), check.Message), check.Ok ? null : "StatusError");
        link.Visibility = Vis(!check.Ok);
    }

    // ---- Login stage ----

    private void ShowLoginForm(bool reauth)
    {
        EmailPanel.Visibility = Vis(!reauth);
        LoginButton.Visibility = Vis(!reauth);
        RegisterLine.Visibility = Vis(!reauth);
        ReauthButton.Visibility = Vis(reauth);
        ChangeAccountButton.Visibility = Vis(reauth);
    }

    private async void RestoreSession()
    {
        Say(LoginStatusText, () => Strings.T("login.restoring"));
        LoginPanel.IsEnabled = false;
        try
        {
            switch (await _auth.RestoreOnStartupAsync())
            {
                case InstallerSessionRestoreResult.Restored:
                    await CheckAccountAsync();
                    break;
                case InstallerSessionRestoreResult.ReauthRequired:
                    ShowLoginForm(reauth: true);
                    Say(LoginStatusText, () => Strings.T("login.reauthPrompt"));
                    break;
                case InstallerSessionRestoreResult.InvalidSession:
                    Say(LoginStatusText, () => Strings.T("login.sessionExpired"), "StatusError");
                    break;
                case InstallerSessionRestoreResult.NetworkError:
                    Say(LoginStatusText, () => Strings.T("login.restoreFailed"), "StatusError");
                    break;
                default:
                    Say(LoginStatusText, () => "");
                    break;
            }
        }
        catch (Exception ex)
        {
            Say(LoginStatusText, () => Strings.F("login.restoreError", ex.Message), "StatusError");
        }
        finally
        {
            LoginPanel.IsEnabled = true;
            UpdateNav();
        }
    }

    private async void OnLoginClick(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(EmailBox.Text) || PasswordInput.Password.Length == 0)
        {
            Say(LoginStatusText, () => Strings.T("login.empty"), "StatusError");
            return;
        }
        Say(LoginStatusText, () => Strings.T("login.busy"));
        await SignInAsync(() => _auth.LoginAsync(EmailBox.Text, PasswordInput.Password), "login.failed");
    }

    private async void OnReauthClick(object sender, RoutedEventArgs e)
    {
        if (PasswordInput.Password.Length == 0)
        {
            Say(LoginStatusText, () => Strings.T("login.empty"), "StatusError");
            return;
        }
        await SignInAsync(() => _auth.ReauthenticateAsync(PasswordInput.Password), "login.reauthFailed");
    }

    /// <summary>Runs a sign-in call with the form disabled: the account check on success, else its error or <paramref name="failedKey"/>.</summary>
    private async Task SignInAsync(Func<Task<(bool Ok, string? Error)>> signIn, string failedKey)
    {
        LoginPanel.IsEnabled = false;
        try
        {
            var (ok, error) = await signIn();
            if (ok) await CheckAccountAsync();
            else Say(LoginStatusText, () => error ?? Strings.T(failedKey), "StatusError");
        }
        finally
        {
            LoginPanel.IsEnabled = true;
            UpdateNav();
        }
    }

    private async void OnChangeAccountClick(object sender, RoutedEventArgs e)
    {
        LoginPanel.IsEnabled = false;
        try { await _auth.LogoutAsync(); }
        finally { LoginPanel.IsEnabled = true; }
        EmailBox.Clear();
        PasswordInput.Clear();
        ShowLoginForm(reauth: false);
        Say(LoginStatusText, () => "");
        UpdateNav();
    }

    private async Task CheckAccountAsync()
    {
        Say(LoginStatusText, () => Strings.T("login.checkingAccount"));
        if (await _auth.GetAccessTokenAsync() is null)
        {
            ShowLoginForm(reauth: false);
            Say(LoginStatusText, () => Strings.T("login.sessionExpired"), "StatusError");
        }
        else Say(LoginStatusText, () => Strings.F("login.signedIn", _auth.Email), "StatusSuccess");
    }

    // ---- Security stage ----

    private async void CheckSecurity()
    {
        var present = DefenderService.IsDefenderPresent();
        Say(AvDefenderText, () => Strings.T("avDefender") + " " + Strings.T(present ? "avDefenderFound" : "avDefenderMissing"));
        ExclusionCheck.IsEnabled = present;
        var products = await Task.Run(DefenderService.GetThirdPartyProducts);
        Say(AvOtherText, () => products.Count > 0 ? Strings.F("avOther", string.Join(", ", products)) : Strings.T("avOtherNone"));
    }

    private void OnExclusionChanged(object sender, RoutedEventArgs e) =>
        ElevateButton.Visibility = Vis(ExclusionCheck.IsChecked == true && !AppLaunch.IsElevated());

    private void OnElevateClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = Environment.ProcessPath ?? "",
                ArgumentList = { "--dir", _folder, "--lang", Strings.Current, "--api", App.ApiBaseUrl },
                Verb = "runas",
                UseShellExecute = true,
            });
            Close();
        }
        catch (Win32Exception) { /* The prompt was refused: stay as we are. */ }
    }

    // ---- Settings stage ----

    private (bool Ok, string Text) FolderCheck()
    {
        if (!Path.IsPathFullyQualified(_folder)) return (false, Strings.T("dirInvalid"));
        var disk = SystemChecks.CheckDiskSpace(_folder);
        return (disk.Ok, disk.Ok ? disk.Message : Strings.T("dirNoSpace"));
    }

    private static bool HoldsUnrelatedFiles(string folder)
    {
        try { return Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any() && InstallManifest.Read(folder) is null; }
        catch { return false; }
    }

    private void OnFolderChanged(object sender, TextChangedEventArgs e)
    {
        _folder = FolderBox.Text.Trim();
        var check = FolderCheck();
        _folderValid = check.Ok;
        Say(FolderStatusText,
            () => FolderCheck().Text + (HoldsUnrelatedFiles(_folder) ? "\n" + Strings.T("dirUnrelated") : ""),
            check.Ok ? null : "StatusError");
        UpdateNav();
    }

    private void OnBrowseClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog();
        if (dialog.ShowDialog(this) == true) FolderBox.Text = dialog.FolderName;
    }

    private void OnTermsChanged(object sender, RoutedEventArgs e) => UpdateNav();

    // ---- Installing stage ----

    private void OnInstallRetryClick(object sender, RoutedEventArgs e) => StartInstall();

    private async void StartInstall()
    {
        var cts = _installCts = new CancellationTokenSource();
        ShowStage(WizardStage.Installing);
        InstallRetryButton.Visibility = Visibility.Collapsed;
        InstallElevateButton.Visibility = Visibility.Collapsed;
        Say(InstallErrorText, () => "");
        var download = Path.Combine(Path.GetTempPath(), "SolvarSetup-" + Guid.NewGuid().ToString("N"));
        try
        {
            var error = await InstallAsync(download, cts.Token);
            if (error is null) ShowFinish();
            else ShowInstallError(error);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { Close(); }
        catch (UnauthorizedAccessException) { ShowInstallError(Strings.T("errDenied"), elevate: true); }
        catch (HttpRequestException ex) { ShowInstallError(Strings.F("errNetwork", ex.Message)); }
        catch (Exception ex) { ShowInstallError(Strings.F("errGeneric", ex.Message)); }
        finally
        {
            _installCts = null;
            cts.Dispose();
            try { if (Directory.Exists(download)) Directory.Delete(download, true); } catch { }
        }
    }

    private void ShowInstallError(string text, bool elevate = false)
    {
        Say(InstallErrorText, () => text, "StatusError");
        InstallRetryButton.Visibility = Visibility.Visible;
        InstallElevateButton.Visibility = Vis(elevate);
    }

    private void Step(string key, double progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Say(InstallStepText, () => Strings.T(key));
        InstallProgress.Value = progress;
    }

    /// <summary>Runs the install steps; returns the text of a refusal, or null once installed.</summary>
    private async Task<string?> InstallAsync(string download, CancellationToken ct)
    {
        var folder = _folder;
        _exclusion = DefenderExclusionResult.NotAttempted;

        Step("stPrereq", 0, ct);
        var running = await Task.Run(() => Process.GetProcessesByName("Solvar").Any(p =>
        {
            try { return p.MainModule?.FileName is { } file && UninstallWindow.IsUnderDir(file, folder); }
            catch { return false; }
        }));
        if (running) return Strings.T("errRunning");
        Directory.CreateDirectory(folder);

        Step("stFetch", 5, ct);
        var token = await _auth.GetAccessTokenAsync(ct);
        if (token is null) return Strings.T("login.sessionExpired");
        var release = await _api.GetInstallInfoAsync(token, ct);
        if (release is null) return Strings.T("errNoRelease");

        Step("stDownload", 10, ct);
        var size = release.Files.Sum(f => f.SizeBytes);
        var total = Math.Max(1, size);
        long done = 0;
        var fetched = new List<(ReleaseApi.ReleaseFile File, string Rel, string Path)>();
        foreach (var file in release.Files)
        {
            var rel = ReleaseSigning.NormalizePath(
                string.IsNullOrWhiteSpace(file.RelativePath) ? file.FileName : file.RelativePath, file.FileName);
            if (rel is null) return Strings.F("errHash", file.FileName);
            var path = Path.Combine(download, rel);
            var before = done;
            await _api.DownloadAsync(file.DownloadUrl, path,
                (got, _) => InstallProgress.Value = 10 + 60.0 * (before + got) / total, ct, token);
            done += file.SizeBytes;
            fetched.Add((file, rel, path));
        }

        Step("stVerify", 70, ct);
        foreach (var f in fetched)
            if (!string.Equals(await HashUtil.Sha256FileAsync(f.Path, ct), f.File.Sha256, StringComparison.OrdinalIgnoreCase))
                return Strings.F("errHash", f.File.FileName);
        var manifest = fetched.FirstOrDefault(f => f.File.FileName == ReleaseSigning.ManifestFileName);
        var primary = fetched.First(f => f.File.IsPrimary);
        if (manifest.Path is null
            || ReleaseSigning.VerifyRelease(
                await File.ReadAllTextAsync(manifest.Path, ct),
                release.Version,
                release.ReleaseId,
                fetched.Where(f => f.Path != manifest.Path)
                    .Select(f => new ReleaseSigning.ManifestFile(f.File.FileName, f.Rel, f.File.Sha256)),
                ReleaseSigning.CreateEmbeddedPublicKey()!,
                BuildIdReader.ReadFrom(primary.Path)) is not null
            || !ReleaseSecurityPolicy.IsVersionAtOrAboveSecureFloor(release.Version))
            return Strings.F("errHash", ReleaseSigning.ManifestFileName);

        Step("stWrite", 75, ct);
        await Task.Run(() => WriteFiles(folder, fetched.Select(f => (f.Rel, f.Path)).ToList(), release.Version));

        Step("stSettings", 85, ct);
        var language = Strings.Current;
        await Task.Run(() => SettingsWriter.ApplyLanguage(language));

        if (ExclusionCheck.IsChecked == true)
        {
            Step("stDefenderExcl", 88, ct);
            _exclusion = await Task.Run(() => DefenderService.AddExclusion(folder));
            RegistryService.SetDefenderExclusionTracking(_exclusion == DefenderExclusionResult.Added, folder);
        }

        var solvarExe = Path.GetFullPath(Path.Combine(folder, primary.Rel));
        var uninstallExe = Path.Combine(folder, "Uninstall.exe");
        Step("stShortcut", 92, ct);
        var desktop = DesktopCheck.IsChecked == true;
        await Task.Run(() =>
        {
            ShortcutService.CreateStartMenuShortcuts(solvarExe, uninstallExe);
            if (desktop) ShortcutService.CreateDesktopShortcut(solvarExe);
        });

        Step("stRegister", 96, ct);
        RegistryService.Register(new RegistryService.Registration(
            "Solvar", release.Version, "PriteVik", folder, solvarExe,
            $"\"{uninstallExe}\" --uninstall --lang {language}",
            (int)(size / 1024)));

        Step("stDone", 100, ct);
        _version = release.Version;
        _solvarExe = solvarExe;
        return null;
    }

    /// <summary>
    /// Swaps the verified files in, each old one kept as its backup until all is written, then
    /// the uninstaller, the notices and the install manifest. On a failure what was moved in is
    /// deleted and the backups are put back.
    /// </summary>
    private static void WriteFiles(string folder, List<(string Rel, string Path)> files, string version)
    {
        var movedIn = new List<string>();
        try
        {
            InterruptedSwapRecovery.Recover(folder);
            foreach (var (rel, path) in files)
            {
                var target = Path.Combine(folder, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (File.Exists(target)) File.Move(target, target + InterruptedSwapRecovery.BackupSuffix, overwrite: true);
                File.Move(path, target);
                movedIn.Add(rel);
            }
            var uninstallExe = Path.Combine(folder, "Uninstall.exe");
            if (EmbeddedUninstaller.TryRead() is { } bytes) File.WriteAllBytes(uninstallExe, bytes);
            else File.Copy(Environment.ProcessPath!, uninstallExe, overwrite: true);
            var written = new List<string>(movedIn) { "Uninstall.exe" };
            written.AddRange(EmbeddedNotice.WriteAll(folder));
            InstallManifest.Write(folder, new InstallManifest { Version = version, Files = written });
        }
        catch
        {
            foreach (var rel in movedIn)
                try { File.Delete(Path.Combine(folder, rel)); } catch { }
            InterruptedSwapRecovery.Recover(folder);
            throw;
        }
        InterruptedSwapRecovery.CleanupStaleBackups(folder);
    }

    // ---- Finish stage ----

    private void ShowFinish()
    {
        ShowStage(WizardStage.Finish);
        Say(FinishBodyText, () => Strings.F("finishBody", _version, _folder));
        if (_exclusion != DefenderExclusionResult.NotAttempted)
        {
            var added = DefenderService.IsSuccessfulAdd(_exclusion);
            Say(ExclusionResultText,
                () => added ? Strings.T("avExcluded") : Strings.F("avExclusionFailed", DefenderService.DescribeResult(_exclusion)),
                added ? "StatusSuccess" : "StatusError");
            ExclusionResultText.Visibility = Visibility.Visible;
        }
        Launch();
    }

    private void Launch()
    {
        try { AppLaunch.LaunchSolvar(_solvarExe); } catch { }
    }

    private void OnLaunchClick(object sender, RoutedEventArgs e) => Launch();
    private void OnFinishClick(object sender, RoutedEventArgs e) => Close();
}
