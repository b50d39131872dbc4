/*
 * Runs a repair in a game folder whose write probe reports that administrator rights are needed.
 * It then checks that the main view model offers a restart, and that the restart asks the
 * elevation service to relaunch and closes the window. InlineDispatcher runs posted actions at
 * once, so view-model changes raised by the app are already visible when the awaited repair
 * returns.
 */
using NFSU2Launcher.AppLogic;
using NFSU2Launcher.UI.ViewModels;
using Xunit;

namespace NFSU2Launcher.Tests;

public class RestartAsAdministratorTests
{
    private sealed class InlineDispatcher : IUiDispatcher
    {
        public void Post(Action action) => action();
    }

    private sealed class RecordingElevation : IElevationService
    {
        /// <summary>
        /// Counts restart requests so the test can see exactly one was made.
        /// </summary>
        public int Restarts { get; private set; }
        /// <summary>
        /// Reports a process that is not elevated but may elevate.
        /// </summary>
        public bool IsElevated => false;
        public bool CanElevate => true;

        public ElevationResult TryRestartElevated()
        {
            Restarts++;
            return ElevationResult.Started;
        }
    }

    [Fact]
    public async Task A_game_folder_that_needs_administrator_offers_the_restart_which_closes_the_launcher()
    {
        using var h = new Harness(probeWriteAccess: _ => WriteAccess.ElevationRequired);
        // Removing one game file gives the repair something to write, so the repair reaches the
        // write probe and stops there.
        File.Delete(h.Folder.PathOf("GLOBAL/GLOBALB.LZC"));
        var elevation = new RecordingElevation();
        var viewModel = new MainViewModel(h.App, new AccountService(h.App, new NullCredentialStore()), new InlineDispatcher(),
            elevation: elevation);
        var closed = 0;
        viewModel.CloseRequested += () => closed++;
        Assert.False(viewModel.ShowRestartAsAdmin);

        await h.App.RepairAsync();

        Assert.Equal(LauncherMessages.AdministratorRequired, h.App.State.StatusText);
        Assert.False(File.Exists(h.Folder.PathOf("GLOBAL/GLOBALB.LZC")));
        Assert.True(viewModel.ShowRestartAsAdmin);
        Assert.Equal(LauncherMessages.AdministratorRequired, viewModel.Notice);
        viewModel.RestartAsAdministratorCommand.Execute(null);
        // A single command execution produces one restart request and one close request.
        Assert.Equal((1, 1), (elevation.Restarts, closed));
    }
}
