namespace PriteVik.Installer.Services;

public enum DefenderExclusionResult
{
    NotAttempted,
    Added,
    AlreadyPresent,
    RequiresAdministrator,
    BroadPathRejected,
    DefenderUnavailable,
    AlreadyGone,
    Removed,
    Failed
}

public enum InstallerSessionRestoreResult
{
    NoSession,
    Restored,
    ReauthRequired,
    InvalidSession,
    NetworkError
}

public enum WizardStage
{
    Language,
    Login,
    Security,
    Settings,
    Installing,
    Finish
}
