namespace NFSU2Launcher.AppLogic;

/// <summary>
/// État <em>pur</em> du launcher. Aucune WPF, aucun async,
/// aucune entrée/sortie.
/// </summary>
public sealed record LauncherState
{
    /// <summary>
    /// Dossier du jeu courant.
    /// </summary>
    public string GameDirectory { get; init; } = string.Empty;
    /// <summary>
    /// Set together with GameDirectory; every action except changing the folder and signing in or
    /// out depends on it.
    /// </summary>
    public bool GameDirectoryValid { get; init; }
    public GameFolderIssue GameFolderIssue { get; init; }
    public bool AdministratorRequired { get; init; }
    public bool GameFolderNotWritable { get; init; }
    /// <summary>
    /// Required members: an instance cannot be created without the server, integrity, config and
    /// account sub-states.
    /// </summary>
    public required ServerState Server { get; init; }
    public required IntegrityState Integrity { get; init; }
    public required ConfigState Config { get; init; }
    public required AccountState Account { get; init; }
    /// <summary>
    /// None means idle; any other value makes IsBusy true and blocks every action below.
    /// </summary>
    public OperationKind Operation { get; init; } = OperationKind.None;
    public ProgressState Progress { get; init; } = ProgressState.Idle;
    public string StatusText { get; init; } = "Ready.";

    /// <summary>Une opération est en cours.</summary>
    public bool IsBusy => Operation != OperationKind.None;

    /// <summary>Le chemin du jeu peut être changé dès que rien n'est en cours.</summary>
    public bool CanChangeGameDirectory => !IsBusy;

    /// <summary>
    /// Signing in or out only requires that nothing is running, not that the game folder is valid.
    /// </summary>
    public bool CanSignInOrOut => !IsBusy;

    /// <summary>L'analyse d'intégrité peut démarrer dès qu'aucune opération n'est en cours et que le dossier est valide.</summary>
    public bool CanCheck => !IsBusy && GameDirectoryValid;

    /// <summary>Play peut démarrer dès qu'aucune opération n'est en cours et que le dossier est valide.</summary>
    public bool CanPlay => !IsBusy && GameDirectoryValid;

    /// <summary>La réparation exige un état réparable.</summary>
    public bool CanRepair => !IsBusy && GameDirectoryValid && Integrity.Health == HealthState.RepairRequired;

    /// <summary>
    /// Online play needs an idle launcher, a valid folder and an account that is signed in.
    /// </summary>
    public bool CanPlayOnline => !IsBusy && GameDirectoryValid && Account.SignedIn;
}

/// <summary>
/// Entrée du journal du launcher.
/// </summary>
public sealed record LauncherLogEntry(DateTimeOffset Time, string Message);
