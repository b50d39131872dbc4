using NFSU2Launcher.AppLogic;

namespace NFSU2Launcher.UI.Presentation;

/// <summary>Where the hero banner sits on the launcher's tone ramp.</summary>
public enum HeroKind { Neutral, Busy, Ready, Attention, Problem }

/// <summary>Motion/fill grouping for the hero LED and the primary button.</summary>
public enum ActivityMode { Idle, Active, Attention, Ready, Warning }

/// <summary>Account panel body.</summary>
public enum AccountMode { Form, Remembered, SigningIn, SignedIn }

/// <summary>Coarse tone for a single notice instance.</summary>
public enum NoticeKind { Info, Warning, Error }

/// <summary>
/// The launcher's stable display surface — everything the window shows, as one
/// immutable value. The view is a pure function of this model: same state, same
/// pixels.
///
/// Only facts already present in <see cref="LauncherState"/> go in here.
/// <see cref="LauncherPresenter"/> is deterministic and free of presentation
/// framework references.
/// </summary>
public sealed record LauncherPresentation
{
    /// <summary>Hero banner tone.</summary>
    public required HeroKind Hero { get; init; }
    /// <summary>Headline on the hero panel.</summary>
    public required string HeroText { get; init; }
    /// <summary>Secondary text beside the headline; null hides it.</summary>
    public string? HeroSubText { get; init; }
    /// <summary>Background motion for the hero LED and the primary button.</summary>
    public required ActivityMode Activity { get; init; }
    /// <summary>A launcher operation is in flight.</summary>
    public required bool IsBusy { get; init; }
    /// <summary>No valid game folder is selected.</summary>
    public required bool NeedsGameFolder { get; init; }

    /// <summary>Server lamp colour.</summary>
    public required ServerIndicator Server { get; init; }
    /// <summary>Server status readout ("Connecting…" until the status is known).</summary>
    public required string ServerText { get; init; }

    /// <summary>Which account body to show.</summary>
    public required AccountMode Account { get; init; }
    /// <summary>Signed-in account name; set only while signed in.</summary>
    public string? SignedInAccount { get; init; }

    /// <summary>Persistent notice text; null hides it.</summary>
    public string? Notice { get; init; }
    /// <summary>Coarse tone of <see cref="Notice"/>.</summary>
    public NoticeKind NoticeKind { get; init; }

    /// <summary>Play is possible.</summary>
    public required bool CanPlay { get; init; }
    /// <summary>Online play is possible.</summary>
    public required bool CanPlayOnline { get; init; }
    /// <summary>Repair is possible.</summary>
    public required bool CanRepair { get; init; }
    /// <summary>Checking the game files is possible.</summary>
    public required bool CanCheck { get; init; }
    /// <summary>The game folder may be changed.</summary>
    public required bool CanChangeGameDirectory { get; init; }
    /// <summary>Signing in or out is possible.</summary>
    public required bool CanSignInOrOut { get; init; }

    /// <summary>Repair is shown whenever it is available.</summary>
    public bool ShowRepair => CanRepair;
}
