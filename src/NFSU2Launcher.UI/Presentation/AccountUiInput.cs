namespace NFSU2Launcher.UI.Presentation;

/// <summary>
/// The narrow view-model state that participates in account-row decisions.  Other properties can
/// change often (status text, busy flag, input text) and intentionally do not.
/// </summary>
public sealed record AccountUiInput(
    string? RememberedAccount,
    bool ReentryRequired,
    bool UseDifferentAccount);
