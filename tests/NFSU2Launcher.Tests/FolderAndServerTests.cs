/*
 * Checks choosing and reloading the game folder, the server status reported for good and broken
 * version data, and that MainViewModel reaches the UI only through its dispatcher. Each test runs
 * on its own Harness.
 */
using NFSU2Launcher.AppLogic;
using NFSU2Launcher.UI.ViewModels;
using Xunit;

namespace NFSU2Launcher.Tests;

public class FolderAndServerTests
{
    [Fact]
    public void Choosing_a_folder_saves_a_game_folder_and_refuses_any_other()
    {
        using var h = new Harness();
        var settingsFile = Path.Combine(h.Folder.Settings, "settings.json");
        // The settings JSON escapes backslashes, so the saved path is searched for with each
        // backslash doubled.
        Assert.Contains(h.Folder.Game.Replace("\\", "\\\\"), File.ReadAllText(settingsFile));

        var notGame = Path.Combine(h.Folder.Root, "elsewhere");
        Directory.CreateDirectory(notGame);
        // The settings file is deleted first, so a refused folder can be seen to write nothing.
        File.Delete(settingsFile);
        Assert.False(h.App.SelectGameDirectory(notGame));
        Assert.Equal(GameFolderIssue.MissingExecutable, h.App.State.GameFolderIssue);
        Assert.False(File.Exists(settingsFile));

        var other = Path.Combine(h.Folder.Root, "other");
        Directory.CreateDirectory(other);
        // The executable's name is mixed-case, so the folder is accepted only if the executable
        // check ignores case.
        File.WriteAllText(Path.Combine(other, "sPeEd2.EXE"), "");
        Assert.True(h.App.SelectGameDirectory(other));
        Assert.True(h.App.State.GameDirectoryValid);
        Assert.Equal(other, new JsonLauncherSettingsStore(h.Folder.Settings).LoadGameDirectory());
    }

    [Fact]
    public void Initialize_takes_the_saved_folder_again_unless_it_has_gone()
    {
        using var h = new Harness();
        // A second application over the same settings folder must pick up the saved game folder.
        using var again = new LauncherApplication(h.Server.Dependencies(h.Folder.Settings));
        again.Initialize();
        Assert.Equal(h.Folder.Game, again.State.GameDirectory);
        Assert.True(again.State.GameDirectoryValid);

        Directory.Delete(h.Folder.Game, recursive: true);
        using var gone = new LauncherApplication(h.Server.Dependencies(h.Folder.Settings));
        gone.Initialize();
        // A saved folder that no longer exists gives an empty path and an invalid state instead of
        // an error.
        Assert.Equal(string.Empty, gone.State.GameDirectory);
        Assert.False(gone.State.GameDirectoryValid);
    }

    [Fact]
    public async Task Server_status_is_online_with_its_channel_or_offline_with_the_reason()
    {
        using var h = new Harness();
        await h.App.RefreshServerAsync();
        var server = h.App.State.Server;
        Assert.Equal((ServerStatus.Online, "test", "1.0.0", 4), (server.Status, server.Channel, server.Version, server.ManifestEntryCount));
        Assert.Equal(FakeServer.BaseUrl, server.BaseUrl);
        Assert.True(server.OnlineLoginOffered);

        // Each field missing from version.json gives its own error. FilesBase is restored before
        // the manifest name is cleared, so each refresh has exactly one fault.
        h.Server.FilesBase = null;
        await h.App.RefreshServerAsync();
        Assert.Equal((ServerStatus.Offline, "version.json is missing filesBase."), (h.App.State.Server.Status, h.App.State.Server.Error));

        h.Server.FilesBase = "files/";
        h.Server.ManifestName = null;
        await h.App.RefreshServerAsync();
        Assert.Equal("version.json is missing a manifest filename.", h.App.State.Server.Error);

        h.Server.Offline = true;
        await h.App.RefreshServerAsync();
        // When the connection fails, the status is Offline and the error holds the connection
        // failure message.
        Assert.Equal((ServerStatus.Offline, "No connection could be made."), (h.App.State.Server.Status, h.App.State.Server.Error));
        Assert.Equal("Server offline.", h.App.State.StatusText);
    }

    /// <summary>
    /// Holds posted actions until RunAll. Running is true only while they run, so a handler can
    /// tell a posted change from a direct one.
    /// </summary>
    private sealed class QueuedDispatcher : IUiDispatcher
    {
        public readonly System.Collections.Concurrent.ConcurrentQueue<Action> Queue = new();
        public bool Running { get; private set; }
        public void Post(Action action) => Queue.Enqueue(action);

        public void RunAll()
        {
            Running = true;
            while (Queue.TryDequeue(out var action)) action();
            Running = false;
        }
    }

    [Fact]
    public async Task Started_off_the_ui_thread_the_window_hears_of_the_server_only_through_the_dispatcher()
    {
        using var h = new Harness();
        var ui = new QueuedDispatcher();
        var viewModel = new MainViewModel(h.App, new AccountService(h.App, new NullCredentialStore()), ui);
        var offUiThread = new List<string?>();
        // Records every PropertyChanged raised outside RunAll. The lock guards the list because
        // these events may come from pool threads.
        viewModel.PropertyChanged += (_, e) => { if (!ui.Running) lock (offUiThread) offUiThread.Add(e.PropertyName); };

        // Task.Run starts the view model away from the test thread, and RunAll then plays what was
        // posted, in order.
        await Task.Run(viewModel.StartAsync);
        ui.RunAll();

        Assert.Empty(offUiThread);
        Assert.True(viewModel.IsServerOnline);
    }
}
