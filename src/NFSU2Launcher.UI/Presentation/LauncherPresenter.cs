using System;
using NFSU2Launcher.AppLogic;

namespace NFSU2Launcher.UI.Presentation;

/// <summary>
/// Pure mapping from launcher state (plus the lifted account-panel input stage)
/// to the stable display surface. No presentation framework references: same
/// state, same <see cref="LauncherPresentation"/>.
/// </summary>
public static class LauncherPresenter
{
    /// <summary>
    /// Operation text takes precedence over the headline, so a missing folder is not shown as
    /// Attention while something is running. Notices are suppressed in the same cases, so a stale
    /// status line never sits beside progress text or the folder prompt.
    /// </summary>
    public static LauncherPresentation Present(LauncherState s, AccountUiInput account)
    {
        // Operation text, when an operation is current, takes over the hero band.
        string? op = OperationText(s);
        (HeroKind hero, string heroText, string? heroSubText) = op is not null
            ? (HeroKind.Busy, op, null)
            : Headline(s);
        // A busy launcher or a missing folder shows no notice.
        bool needsFolder = !s.GameDirectoryValid;
        (string? notice, NoticeKind noticeKind) = s.IsBusy || needsFolder
            ? (null, NoticeKind.Info)
            : NoticeFor(s);

        // Activity is derived only from the hero tone, so the LED and primary button always agree
        // with the banner. Neutral maps to Idle. Server lamp and text share the same fallback, so
        // any status other than Online or Offline reads as connecting. The Can* flags are copied
        // from state unchanged, so enabling rules live in the state, not here.
        return new LauncherPresentation
        {
            Hero = hero,
            HeroText = heroText,
            HeroSubText = heroSubText,
            Activity = hero switch
            {
                HeroKind.Busy => ActivityMode.Active,
                HeroKind.Ready => ActivityMode.Ready,
                HeroKind.Attention or HeroKind.Problem => ActivityMode.Warning,
                _ => ActivityMode.Idle,
            },
            IsBusy = s.IsBusy,
            NeedsGameFolder = needsFolder,
            Server = s.Server.Status switch
            {
                ServerStatus.Online => ServerIndicator.Online,
                ServerStatus.Offline => ServerIndicator.Offline,
                _ => ServerIndicator.Connecting,
            },
            ServerText = s.Server.Status switch
            {
                ServerStatus.Online => "Server Online",
                ServerStatus.Offline => "Server Offline",
                _ => "Connecting…",
            },
            Account = AccountModeFor(s, account),
            SignedInAccount = s.Account.SignedIn ? s.Account.Account : null,
            Notice = notice,
            NoticeKind = noticeKind,
            CanPlay = s.CanPlay,
            CanPlayOnline = s.CanPlayOnline,
            CanRepair = s.CanRepair,
            CanCheck = s.CanCheck,
            CanChangeGameDirectory = s.CanChangeGameDirectory,
            CanSignInOrOut = s.CanSignInOrOut,
        };
    }

    /// <summary>
    /// Hero text while an operation is in flight, else null. Neutral progress
    /// wording for whichever operation is current. Distinct from
    /// <see cref="LauncherState.StatusText"/>, which holds the sticky status line.
    /// </summary>
    public static string? OperationText(LauncherState s)
    {
        // A null status line is treated as empty, so none of the prefix checks match and each
        // operation shows its default wording.
        string status = s.StatusText ?? string.Empty;

        // Rescan and configure phases share one operation kind, so the sub-phase is read from the
        // leading word of the status line; renaming those status messages silently falls through
        // to the last branch ("Repairing installation…" or "Preparing game…"). Prefixes are
        // matched ordinally, so case and culture never change the result.
        return s.Operation switch
        {
            OperationKind.None => null,
            OperationKind.RefreshingServer => "Contacting server…",
            OperationKind.SigningIn => "Signing in…",
            OperationKind.Checking => "Checking game files…",
            OperationKind.Repairing => status.StartsWith("Rescanning", StringComparison.Ordinal)
                ? "Verifying…"
                : status.StartsWith("Checking", StringComparison.Ordinal)
                    ? "Checking game files…"
                    : "Repairing installation…",
            OperationKind.Playing or OperationKind.PlayingOnline =>
                status.StartsWith("Checking", StringComparison.Ordinal)
                    ? "Checking game files…"
                    : status.StartsWith("Game started", StringComparison.Ordinal)
                        ? "Game started — connecting online…"
                        : status.StartsWith("Launching", StringComparison.Ordinal)
                            ? "Starting game…"
                            : "Preparing game…",
            _ => null,
        };
    }

    /// <summary>
    /// Hero tone and words, in precedence order: a missing folder dominates; then
    /// the integrity result; an unreachable server makes the check unavailable
    /// rather than the game broken; everything else reads as not verified.
    /// </summary>
    private static (HeroKind, string, string?) Headline(LauncherState s)
    {
        // A missing or invalid folder wins over integrity and server state, since neither can be
        // judged without a folder. Only the MissingExecutable issue gets the specific speed2.exe wording;
        // every other issue gets the generic prompt.
        if (!s.GameDirectoryValid)
            return (HeroKind.Attention, "SELECT GAME FOLDER",
                s.GameFolderIssue == GameFolderIssue.MissingExecutable
                    ? "That folder doesn't contain speed2.exe. Choose your Need for Speed Underground 2 install folder."
                    : "Choose where Need for Speed Underground 2 is installed.");

        // Any health value other than the three named ones counts as unverified; only then does
        // server reachability matter, so an offline server never overrides a known integrity
        // result.
        return s.Integrity.Health switch
        {
            HealthState.Healthy => (HeroKind.Ready, "GAME READY", null),
            HealthState.RepairRequired => (HeroKind.Attention, "REPAIR REQUIRED", "Some game files are missing or damaged."),
            HealthState.Error => (HeroKind.Problem, "GAME FILES NEED ATTENTION", "Some files could not be verified."),
            _ => s.Server.Status == ServerStatus.Offline
                ? (HeroKind.Attention, "CAN'T VERIFY GAME", "The server is unavailable. Check your connection.")
                : (HeroKind.Neutral, "GAME NOT VERIFIED", "Verify your game files to continue."),
        };
    }

    /// <summary>
    /// A signed-in session reads as signed in no matter what the panel holds; an
    /// in-flight login reads as signing in; otherwise remembered-vs-form follows
    /// the lifted input stage.
    /// </summary>
    private static AccountMode AccountModeFor(LauncherState s, AccountUiInput a)
    {
        // Order matters: a signed-in session must beat an in-flight login, and both beat the
        // remembered-account choice, so the panel never offers a form while a session exists.
        if (s.Account.SignedIn)
            return AccountMode.SignedIn;

        if (s.Operation == OperationKind.SigningIn)
            return AccountMode.SigningIn;

        // All three input flags must agree before the remembered card shows; asking to re-enter or
        // to use another account falls back to the form.
        if (a.RememberedAccount is not null && !a.ReentryRequired && !a.UseDifferentAccount)
            return AccountMode.Remembered;

        return AccountMode.Form;
    }

    /// <summary>
    /// Global notice from the launcher's sticky status line. Only known status
    /// messages surface; anything else shows no notice.
    /// </summary>
    private static (string?, NoticeKind) NoticeFor(LauncherState s)
    {
        // A null status line is treated as empty and matches no case, so no notice is shown.
        string status = s.StatusText ?? string.Empty;
        // Matching is exact and ordinal on the full status text: any change of wording,
        // punctuation or trailing period in the status source drops the notice to hidden. Several
        // raw messages collapse to one plain-language notice; any "CONFIG " prefixed line reads
        // like "Configuration failed.". Unknown or null status shows nothing.
        return status switch
        {
            LauncherMessages.AdministratorRequired
                => (LauncherMessages.AdministratorRequired, NoticeKind.Warning),
            LauncherMessages.GameFolderNotWritable
                => (LauncherMessages.GameFolderNotWritable, NoticeKind.Warning),
            "Server offline." or "Online login failed: server unavailable."
                => ("Server unavailable. Check your connection and try again.", NoticeKind.Warning),
            "Session expired. Sign in again."
                => ("Your session expired. Sign in again.", NoticeKind.Warning),
            "Sign in to play online."
                => ("Sign in to play online.", NoticeKind.Info),
            "This server does not offer online login." or "Online launch is not available on this server."
                => ("Online play isn't available right now.", NoticeKind.Warning),
            "Launch failed."
                => ("Couldn't start the game.", NoticeKind.Warning),
            "Configuration failed."
                => ("Couldn't prepare the game. Try again.", NoticeKind.Warning),
            _ when status.StartsWith("CONFIG ", StringComparison.Ordinal)
                => ("Couldn't prepare the game. Try again.", NoticeKind.Warning),
            "Repair failed."
                => ("Repair didn't complete. Please try again.", NoticeKind.Warning),
            "Error."
                => ("Something went wrong. Please try again.", NoticeKind.Warning),
            "Game started."
                => ("Game started.", NoticeKind.Info),
            "Online login sent to the game."
                => ("Game started — signing you in.", NoticeKind.Info),
            "Game closed before online login."
                => ("The game closed before signing in.", NoticeKind.Warning),
            "Online login timed out."
                => ("The game didn't finish signing in. Try again.", NoticeKind.Warning),
            "Online login refused by the server." or "This account cannot be used for online login."
                => ("Online sign-in was refused for this account.", NoticeKind.Warning),
            "Online login refused: unexpected pipe client." or "Online login failed."
                => ("Couldn't sign in to the game. Try again.", NoticeKind.Warning),
            _ => (null, NoticeKind.Info),
        };
    }
}
