/*
 * Checks GameGraphicsSettingsStore and GraphicsSettingsViewModel against a real ini file in a
 * temporary game folder and a registry held in memory. MemoryRegistry stores DWORDs by name, and
 * FixedDisplays returns a given list of resolutions. Each test gets a new class instance with the
 * standard ini and a registry of 1920x1080 with FSAA at 0.
 */
using System.Text;
using NFSU2Launcher.AppLogic;
using NFSU2Launcher.UI.Services;
using NFSU2Launcher.UI.ViewModels;
using Xunit;

namespace NFSU2Launcher.Tests;

public sealed class MemoryRegistry : IGameRegistryValues
{
    /// <summary>
    /// A name that is absent reads as null, the same as a registry value that was never written.
    /// </summary>
    public Dictionary<string, uint> Values { get; } = new();
    public uint? GetDword(string valueName) => Values.TryGetValue(valueName, out var v) ? v : null;
    public void SetDword(string valueName, uint value) => Values[valueName] = value;
}

public sealed class FixedDisplays(params Resolution[] resolutions) : IDisplayModeProvider
{
    public IReadOnlyList<Resolution> GetResolutions() => resolutions;
}

public sealed class GraphicsTests : IDisposable
{
    /// <summary>
    /// The ini has a BOM, CRLF endings, padded spacing and trailing // comments, so the tests can
    /// check that a save keeps all of them.
    /// </summary>
    private const string Ini =
        "\uFEFF; widescreen fix\r\n[MAIN]\r\nFixHUD = 1\r\nFixFOV = 1\r\n\r\n[MISC]\r\nWindowedMode = 0   // 0 fullscreen\r\nFPSLimit   =  75 // frame cap \r\n\r\n[GRAPHICS]\r\nConsoleGamma = 0\r\nSMAA = 0        // anti-aliasing\r\n";

    private readonly TempGame _game = new(new FakeServer());
    private readonly MemoryRegistry _registry = new()
    {
        Values = { [GameGraphicsSettingsStore.ResolutionValue] = new Resolution(1920, 1080).ToRegistryValue(), [GameGraphicsSettingsStore.FsaaValue] = 0 },
    };

    /// <summary>
    /// xUnit creates a new instance for every test, so each test starts from this same ini.
    /// </summary>
    public GraphicsTests() => WriteIni(Ini);

    /// <summary>
    /// Disposing the instance removes the temporary game folder.
    /// </summary>
    public void Dispose() => _game.Dispose();

    private string IniPath => GameGraphicsSettingsStore.IniPath(_game.Game);
    private void WriteIni(string text) => File.WriteAllBytes(IniPath, Encoding.UTF8.GetBytes(text));
    private string ReadIni() => Encoding.UTF8.GetString(File.ReadAllBytes(IniPath));
    private GameGraphicsSettingsStore Store => new(_registry);

    [Fact]
    public void Keys_and_sections_the_ini_lacks_are_added_at_the_end_of_their_section()
    {
        WriteIni("[MAIN]\nFixHUD = 0\n\n[MISC]\nWindowedMode = 0");

        Assert.True(Store.Save(_game.Game, new GraphicsChange { HudFov = HudFovChoice.ModernWidescreen, ConsoleGamma = true }).Success);

        // The missing FixFOV and HudAspectRatioConstraint are added at the end of MAIN, and the
        // missing GRAPHICS section is added at the end of the file. The LF endings stay, and no
        // final newline is added.
        Assert.Equal("[MAIN]\nFixHUD = 1\nFixFOV = 1\nHudAspectRatioConstraint = Auto\n\n[MISC]\nWindowedMode = 0\n[GRAPHICS]\nConsoleGamma = 1", ReadIni());
    }

    [Fact]
    public void Apply_is_refused_while_the_anti_aliasing_pair_conflicts_until_a_choice_is_made()
    {
        // FSAA at its maximum together with SMAA on is a conflict that the store will not resolve
        // by itself.
        _registry.Values[GameGraphicsSettingsStore.FsaaValue] = GraphicsMappings.FsaaMaximum;
        WriteIni(Ini.Replace("SMAA = 0", "SMAA = 1"));

        Assert.True(Store.Load(_game.Game).Snapshot.AntiAliasingConflict);
        // Any other change is refused while the conflict stands, and the ini is left byte for byte
        // as it was.
        Assert.Equal(GraphicsSaveResult.Fail(GraphicsSaveError.ConflictingAntiAliasing), Store.Save(_game.Game, new GraphicsChange { FpsLimit = 60 }));
        Assert.Equal(Ini.Replace("SMAA = 0", "SMAA = 1"), ReadIni());

        Assert.True(Store.Save(_game.Game, new GraphicsChange { AntiAliasing = AntiAliasingChoice.Smaa }).Success);
        // Choosing SMAA resolves the conflict by writing FSAA as 0.
        Assert.Equal(0u, _registry.Values[GameGraphicsSettingsStore.FsaaValue]);
        Assert.False(Store.Load(_game.Game).Snapshot.AntiAliasingConflict);
    }

    [Fact]
    public void A_malformed_or_missing_ini_is_reported_and_left_alone()
    {
        // A line with no key or section header makes the whole file malformed, and a save then
        // refuses to touch it.
        WriteIni("[MAIN]\nFixHUD = 1\nthis line is not ini\n");
        Assert.Equal(GraphicsLoadStatus.IniMalformed, Store.Load(_game.Game).Status);
        Assert.Equal(GraphicsSaveError.IniMalformed, Store.Save(_game.Game, new GraphicsChange { FpsLimit = 60 }).Error);

        // Content that is not readable text is also reported as malformed.
        File.WriteAllBytes(IniPath, [0x5B, 0xFF, 0xFE, 0x5D]);
        Assert.Equal(GraphicsLoadStatus.IniMalformed, Store.Load(_game.Game).Status);

        File.Delete(IniPath);
        Assert.Equal(GraphicsLoadStatus.IniMissing, Store.Load(_game.Game).Status);
        // With no ini at all, a change that lives only in the registry still saves.
        Assert.True(Store.Save(_game.Game, new GraphicsChange { Resolution = new Resolution(800, 600) }).Success);
    }

    /// <summary>
    /// The view model gets the two fixed resolutions, an elevation service that is unavailable, and
    /// the temporary game folder.
    /// </summary>
    private GraphicsSettingsViewModel ViewModel() => new(Store, new FixedDisplays(new(1280, 720), new(1920, 1080)),
        new UnavailableElevationService(), () => _game.Game, () => true);

    [Fact]
    public void The_settings_panel_lists_fill_from_the_store()
    {
        var vm = ViewModel();
        vm.Reload();

        Assert.Equal(["1280 × 720", "1920 × 1080"], vm.ResolutionOptions.Select(o => o.Label));
        Assert.Equal("1920x1080", vm.SelectedResolution!.Key);
        Assert.Equal("0", vm.SelectedDisplayMode!.Key);
        Assert.Equal(nameof(AntiAliasingChoice.Off), vm.SelectedAntiAliasing!.Key);
        // The stored 75 matches no FPS preset, so the selection is the leading "Current (custom)"
        // entry.
        Assert.Equal("Current (custom)", vm.SelectedFps!.Label);
        Assert.Same(vm.SelectedFps, vm.FpsOptions[0]);
        // The presets after that entry appear in the order FpsSortKey gives.
        Assert.Equal(["Monitor Refresh Rate", "Unlimited", "Double Refresh Rate", "60 FPS"], vm.FpsOptions.Skip(1).Take(4).Select(o => o.Label));
        Assert.Equal("off", vm.SelectedGamma!.Key);
        Assert.Equal(nameof(HudFovChoice.ModernWidescreen), vm.SelectedHud!.Key);
        Assert.True(vm.IniControlsEnabled);
        Assert.False(vm.CanApply);

        // With no store or services, the lists get a "Not set" current entry and the status
        // explains that the panel is Windows-only.
        var empty = new GraphicsSettingsViewModel(null!, null!, null!, () => _game.Game, () => true);
        empty.Reload();
        Assert.Equal("Not set", Assert.Single(empty.HudOptions, o => o.Key == ChoiceOption.CurrentKey).Label);
        Assert.Equal("Graphics settings are only available on Windows.", empty.StatusMessage);
    }

    [Fact]
    public void A_changed_selection_is_applied_through_the_store()
    {
        var vm = ViewModel();
        vm.Reload();

        vm.SelectedResolution = vm.ResolutionOptions.Single(o => o.Key == "1280x720");
        vm.SelectedDisplayMode = vm.DisplayModeOptions.Single(o => o.Label == "Windowed");
        vm.SelectedFps = vm.FpsOptions.Single(o => o.Key == "60");
        Assert.True(vm.CanApply);
        vm.ApplyCommand.Execute(null);

        Assert.Equal("Graphics settings applied.", vm.ResultMessage);
        Assert.Equal(new Resolution(1280, 720).ToRegistryValue(), _registry.Values[GameGraphicsSettingsStore.ResolutionValue]);
        // Only the two changed values are rewritten, and their padding and // comments stay.
        // Windowed is stored as 2.
        Assert.Equal(Ini.Replace("WindowedMode = 0   //", "WindowedMode = 2   //").Replace("FPSLimit   =  75 //", "FPSLimit   =  60 //"), ReadIni());
        // The UTF-8 BOM is written back.
        Assert.Equal([0xEF, 0xBB, 0xBF], File.ReadAllBytes(IniPath)[..3]);
        Assert.Equal("60", vm.SelectedFps!.Key);
        // After an apply, the applied values become the initial ones, so nothing counts as
        // changed.
        Assert.False(vm.CanApply);
    }
}
