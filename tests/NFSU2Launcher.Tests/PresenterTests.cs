/*
 * Checks how LauncherPresenter turns a LauncherState and an AccountUiInput into what the window
 * shows: the hero banner and its text, the activity mode, the account panel mode and the notice
 * line. Every case builds its state through State, which fixes a valid folder, an online server
 * and a four-of-four integrity summary, so each assertion varies only the field it is about.
 * Present is checked for the whole view, and OperationText on its own for the busy caption.
 */
using NFSU2Launcher.AppLogic;
using NFSU2Launcher.UI.Presentation;
using Xunit;

namespace NFSU2Launcher.Tests;

public class PresenterTests
{
    /// <summary>
    /// Account input with no remembered name and neither flag set, so the account panel can only
    /// follow the session state.
    /// </summary>
    private static readonly AccountUiInput NoAccount = new(null, false, false);

    /// <summary>
    /// Defaults describe the quiet case: folder valid, server online, no operation, status "Ready."
    /// and not signed in. The integrity summary is always four of four files, so health cases
    /// differ only by HealthState. A signed-in state always carries the name "racer", which the
    /// account test reads back.
    /// </summary>
    private static LauncherState State(HealthState health = HealthState.NotChecked, bool validFolder = true,
        ServerStatus server = ServerStatus.Online, OperationKind operation = OperationKind.None, string status = "Ready.",
        bool signedIn = false) => new()
    {
        GameDirectory = "/game",
        GameDirectoryValid = validFolder,
        Server = new ServerState(server, true, null, null, null, null, 0, 0, true, null),
        Integrity = new IntegrityState(health, new IntegritySummary(4, 4, 0, 0, 0, 0)),
        Config = new ConfigState(null),
        Account = new AccountState(signedIn, signedIn ? "racer" : null, null, null),
        Operation = operation,
        StatusText = status,
    };

    [Fact]
    public void The_hero_follows_the_folder_the_operation_the_install_and_the_server()
    {
        // A missing executable outranks health and server: the hero asks for a folder, the subtext
        // gives the reason, and play is disabled.
        var noFolder = LauncherPresenter.Present(State(validFolder: false) with { GameFolderIssue = GameFolderIssue.MissingExecutable }, NoAccount);
        Assert.Equal((HeroKind.Attention, "SELECT GAME FOLDER"), (noFolder.Hero, noFolder.HeroText));
        Assert.StartsWith("That folder doesn't contain speed2.exe.", noFolder.HeroSubText);
        Assert.True(noFolder.NeedsGameFolder);
        Assert.False(noFolder.CanPlay);

        // While an operation runs the hero turns busy, the activity is active, and a second check
        // is refused.
        var checking = LauncherPresenter.Present(State(operation: OperationKind.Checking, status: "Checking 1 / 4..."), NoAccount);
        Assert.Equal((HeroKind.Busy, "Checking game files…", ActivityMode.Active), (checking.Hero, checking.HeroText, checking.Activity));
        Assert.False(checking.CanCheck);

        // OperationText reads the status text as well as the operation. A Repairing run whose
        // status is "Rescanning..." shows as verifying, while one whose status is "Repairing 1 /
        // 2..." shows as repairing.
        Assert.Equal("Verifying…", LauncherPresenter.OperationText(State(operation: OperationKind.Repairing, status: "Rescanning...")));
        Assert.Equal("Repairing installation…", LauncherPresenter.OperationText(State(operation: OperationKind.Repairing, status: "Repairing 1 / 2...")));
        Assert.Equal("Game started — connecting online…",
            LauncherPresenter.OperationText(State(operation: OperationKind.PlayingOnline, status: "Game started; waiting for online login...")));

        var healthy = LauncherPresenter.Present(State(HealthState.Healthy), NoAccount);
        Assert.Equal((HeroKind.Ready, "GAME READY", ActivityMode.Ready), (healthy.Hero, healthy.HeroText, healthy.Activity));

        // RepairRequired both marks the hero for attention and shows the repair action.
        var repair = LauncherPresenter.Present(State(HealthState.RepairRequired), NoAccount);
        Assert.Equal((HeroKind.Attention, "REPAIR REQUIRED"), (repair.Hero, repair.HeroText));
        Assert.True(repair.ShowRepair);

        Assert.Equal("GAME FILES NEED ATTENTION", LauncherPresenter.Present(State(HealthState.Error), NoAccount).HeroText);

        // Both of these states are NotChecked, so the server decides the text: offline gives
        // "CAN'T VERIFY GAME", and online gives "GAME NOT VERIFIED".
        var offline = LauncherPresenter.Present(State(server: ServerStatus.Offline), NoAccount);
        Assert.Equal(("CAN'T VERIFY GAME", ServerIndicator.Offline, "Server Offline"), (offline.HeroText, offline.Server, offline.ServerText));
        Assert.Equal("GAME NOT VERIFIED", LauncherPresenter.Present(State(), NoAccount).HeroText);
    }

    [Fact]
    public void The_account_panel_shows_the_session_the_sign_in_the_remembered_account_or_the_form()
    {
        // A remembered name is outranked by an active session and by a sign-in in progress. It
        // gives way to the form when re-entry is required or a different account is wanted.
        var remembered = new AccountUiInput("racer", false, false);
        Assert.Equal(AccountMode.SignedIn, LauncherPresenter.Present(State(signedIn: true), remembered).Account);
        // The signed-in name comes from the state, even when the input remembers nothing.
        Assert.Equal("racer", LauncherPresenter.Present(State(signedIn: true), NoAccount).SignedInAccount);
        Assert.Equal(AccountMode.SigningIn, LauncherPresenter.Present(State(operation: OperationKind.SigningIn), remembered).Account);
        Assert.Equal(AccountMode.Remembered, LauncherPresenter.Present(State(), remembered).Account);
        Assert.Equal(AccountMode.Form, LauncherPresenter.Present(State(), remembered with { ReentryRequired = true }).Account);
        Assert.Equal(AccountMode.Form, LauncherPresenter.Present(State(), remembered with { UseDifferentAccount = true }).Account);
        Assert.Equal(AccountMode.Form, LauncherPresenter.Present(State(), NoAccount).Account);
    }

    /// <summary>
    /// The administrator message is passed through unchanged as a warning, and "Repair complete."
    /// produces no notice at all.
    /// </summary>
    [Theory]
    [InlineData("Server offline.", "Server unavailable. Check your connection and try again.", NoticeKind.Warning)]
    [InlineData("Launch failed.", "Couldn't start the game.", NoticeKind.Warning)]
    [InlineData("CONFIG UNSAFE.", "Couldn't prepare the game. Try again.", NoticeKind.Warning)]
    [InlineData("Repair failed.", "Repair didn't complete. Please try again.", NoticeKind.Warning)]
    [InlineData("Sign in to play online.", "Sign in to play online.", NoticeKind.Info)]
    [InlineData("Game started.", "Game started.", NoticeKind.Info)]
    [InlineData("Online login sent to the game.", "Game started — signing you in.", NoticeKind.Info)]
    [InlineData("Online login refused by the server.", "Online sign-in was refused for this account.", NoticeKind.Warning)]
    [InlineData("Online login timed out.", "The game didn't finish signing in. Try again.", NoticeKind.Warning)]
    [InlineData(LauncherMessages.AdministratorRequired, LauncherMessages.AdministratorRequired, NoticeKind.Warning)]
    [InlineData("Repair complete.", null, NoticeKind.Info)]
    public void The_status_line_becomes_a_notice_when_idle(string status, string? notice, NoticeKind kind)
    {
        // Health is Healthy here, so the hero raises no issue and only the status text decides the
        // notice.
        var shown = LauncherPresenter.Present(State(HealthState.Healthy, status: status), NoAccount);
        Assert.Equal((notice, kind), (shown.Notice, shown.NoticeKind));
        // A running operation hides the notice whatever the status says, which is why it appears
        // only when idle.
        Assert.Null(LauncherPresenter.Present(State(HealthState.Healthy, status: status, operation: OperationKind.Checking), NoAccount).Notice);
    }
}
