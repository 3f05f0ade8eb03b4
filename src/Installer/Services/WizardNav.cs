namespace PriteVik.Installer.Services;

public static class WizardNav
{
    public static WizardStage Next(WizardStage stage) => stage switch
    {
        WizardStage.Language => WizardStage.Login,
        WizardStage.Login => WizardStage.Security,
        WizardStage.Security => WizardStage.Settings,
        _ => stage
    };

    public static WizardStage Back(WizardStage stage) => stage switch
    {
        WizardStage.Login => WizardStage.Language,
        WizardStage.Security => WizardStage.Login,
        WizardStage.Settings => WizardStage.Security,
        _ => stage
    };

    public static bool BackVisible(WizardStage stage) =>
        stage is WizardStage.Login or WizardStage.Security or WizardStage.Settings;

    public static bool NextVisible(WizardStage stage) => stage is
        WizardStage.Language or WizardStage.Login or WizardStage.Security or WizardStage.Settings;

    public static bool IsInstallAction(WizardStage stage) => stage == WizardStage.Settings;

    public static bool NextEnabled(
        WizardStage stage,
        bool termsAccepted,
        bool dirValid,
        bool signedIn = false) => stage switch
    {
        WizardStage.Language => true,
        WizardStage.Login => signedIn,
        WizardStage.Security => true,
        WizardStage.Settings => termsAccepted && dirValid,
        _ => false
    };
}
