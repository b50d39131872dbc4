using NFSU2Launcher.Application.Models;
using NFSU2Launcher.Application.Versioning;

namespace NFSU2Launcher.UI.Presentation;

/// <summary>
/// Members take values from zero in declared order, so an unset field reads Neutral; reordering
/// changes each member's numeric value.
/// </summary>
public enum HeroKind
{
    Neutral,
    Busy,
    Ready,
    Attention,
    Problem
}

public enum ActivityMode
{
    Idle,
    Active,
    Ready,
    Warning
}

/// <summary>
/// An unset indicator defaults to Connecting, the zero member.
/// </summary>
public enum ServerIndicator
{
    Connecting,
    Online,
    Offline
}

public enum NoticeKind
{
    Info,
    Warning
}

public enum AccountMode
{
    SignedIn,
    SigningIn,
    Remembered,
    Form
}
