using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;

using NFSU2Launcher.AppLogic;

namespace NFSU2Launcher.UI.ViewModels;

/// <summary>One selectable choice: its .ini/display value as a stable key and a friendly
/// label. The same type serves both the resolution list (key "1920x1080") and the graphics
/// options (key "on", for example).
/// The
/// "Current …" / "Not set" entries use <see cref="CurrentKey"/> and only appear when the file
/// holds a value outside the known list or no value at all.</summary>
public sealed record ChoiceOption(string Key, string Label)
{
    /// <summary>The sentinel key for the "Current …" fallback options.</summary>
    public const string CurrentKey = "__current";

    public override string ToString() => this.Label;
}

/// <summary>
/// The graphics-settings view-model: display resolution, display mode, anti-aliasing,
/// FPS limit, console gamma and HUD field of view. It loads and saves through
/// IGameGraphicsSettingsStore, and Apply writes only the selections that differ from the
/// loaded values. Each
/// option carries its display value as a stable key (see <see cref="ChoiceOption"/>) so
/// non-English UI languages cannot break the mapping back to the file, and an
/// unrecognized value keeps a "Current …" entry, so Apply can never clobber a value the
/// launcher does not itself model.
/// </summary>
public sealed partial class GraphicsSettingsViewModel : ViewModelBase
{
    private readonly IGameGraphicsSettingsStore? _store;
    private readonly IDisplayModeProvider? _displays;
    private readonly IElevationService? _elevation;
    private readonly Func<string> _gameDirectory;
    private readonly Func<bool> _gameDirectoryValid;
    private readonly Action? _requestExit;
    private readonly DelegateCommand _apply;
    private readonly DelegateCommand _restartAsAdmin;
    private bool _loaded;
    private bool _adminNeeded;
    private string? _message;
    private GraphicsSnapshot _snapshot = new();
    private GraphicsLoadStatus _status = GraphicsLoadStatus.IniMissing;
    private ChoiceOption? _resolution;
    private ChoiceOption? _displayMode;
    private ChoiceOption? _antiAliasing;
    private ChoiceOption? _fps;
    private ChoiceOption? _gamma;
    private ChoiceOption? _hud;
    private ChoiceOption? _initialResolution;
    private ChoiceOption? _initialDisplayMode;
    private ChoiceOption? _initialAntiAliasing;
    private ChoiceOption? _initialFps;
    private ChoiceOption? _initialGamma;
    private ChoiceOption? _initialHud;
    private IReadOnlyList<ChoiceOption> _resolutionOptions = Array.Empty<ChoiceOption>();
    private IReadOnlyList<ChoiceOption> _displayModeOptions = Array.Empty<ChoiceOption>();
    private IReadOnlyList<ChoiceOption> _antiAliasingOptions = Array.Empty<ChoiceOption>();
    private IReadOnlyList<ChoiceOption> _fpsOptions = Array.Empty<ChoiceOption>();
    private IReadOnlyList<ChoiceOption> _gammaOptions = Array.Empty<ChoiceOption>();
    private IReadOnlyList<ChoiceOption> _hudOptions = Array.Empty<ChoiceOption>();

    public GraphicsSettingsViewModel(
        IGameGraphicsSettingsStore store,
        IDisplayModeProvider displays,
        IElevationService elevation,
        Func<string> gameDirectory,
        Func<bool> gameDirectoryValid,
        Action? requestExit = null)
    {
        this._store = store;
        this._displays = displays;
        this._elevation = elevation;
        this._gameDirectory = gameDirectory;
        this._gameDirectoryValid = gameDirectoryValid;
        this._requestExit = requestExit;
        // CanApply is re-evaluated only when RaiseCanExecuteChanged runs, which RaiseCommandState
        // does after every selection change and reload.
        this._apply = new DelegateCommand(Apply, () => this.CanApply);
        this._restartAsAdmin = new DelegateCommand(RestartAsAdministrator, () => this.ShowRestartAsAdmin);
        this.ApplyCommand = this._apply;
        this.RestartAsAdministratorCommand = this._restartAsAdmin;
    }

    public ICommand ApplyCommand { get; }

    public ICommand RestartAsAdministratorCommand { get; }

    /// <summary>Values the comboboxes offer (plus a "Current …" entry when the file holds a
    /// value outside the known list).</summary>
    public IReadOnlyList<ChoiceOption> ResolutionOptions
    {
        get => this._resolutionOptions;
        private set => Set(ref this._resolutionOptions, value);
    }

    public IReadOnlyList<ChoiceOption> DisplayModeOptions
    {
        get => this._displayModeOptions;
        private set => Set(ref this._displayModeOptions, value);
    }

    public IReadOnlyList<ChoiceOption> AntiAliasingOptions
    {
        get => this._antiAliasingOptions;
        private set => Set(ref this._antiAliasingOptions, value);
    }

    public IReadOnlyList<ChoiceOption> FpsOptions
    {
        get => this._fpsOptions;
        private set => Set(ref this._fpsOptions, value);
    }

    public IReadOnlyList<ChoiceOption> GammaOptions
    {
        get => this._gammaOptions;
        private set => Set(ref this._gammaOptions, value);
    }

    public IReadOnlyList<ChoiceOption> HudOptions
    {
        get => this._hudOptions;
        private set => Set(ref this._hudOptions, value);
    }

    public ChoiceOption? SelectedResolution
    {
        get => this._resolution;
        set => Select(ref this._resolution, value);
    }

    public ChoiceOption? SelectedDisplayMode
    {
        get => this._displayMode;
        set => Select(ref this._displayMode, value);
    }

    public ChoiceOption? SelectedAntiAliasing
    {
        get => this._antiAliasing;
        set => Select(ref this._antiAliasing, value);
    }

    public ChoiceOption? SelectedFps
    {
        get => this._fps;
        set => Select(ref this._fps, value);
    }

    public ChoiceOption? SelectedGamma
    {
        get => this._gamma;
        set => Select(ref this._gamma, value);
    }

    public ChoiceOption? SelectedHud
    {
        get => this._hud;
        set => Select(ref this._hud, value);
    }

    /// <summary>The graphics-settings controls — enabled only when the settings loaded
    /// successfully. A value outside the known list keeps a "Current …" entry
    /// selectable (<see cref="ChoiceOption.Key"/> <see cref="ChoiceOption.CurrentKey"/>) so
    /// applying never clobbers a value the launcher does not model. (The display
    /// resolution is governed separately by <see cref="ResolutionEnabled"/>.)</summary>
    public bool IniControlsEnabled
        => this._loaded && this._status == GraphicsLoadStatus.Ok;

    /// <summary>The display resolution is enabled once the store exists and a load has run,
    /// independent of the load status.</summary>
    public bool ResolutionEnabled
        => this._loaded && this._store is not null;

    /// <summary>
    /// True only after a load has actually run against the store; a missing store or invalid game
    /// folder keeps everything unavailable.
    /// </summary>
    public bool IsAvailable => this._loaded && this._store is not null;

    /// <summary>
    /// A resolution-only change stays applyable when the ini controls are disabled, because it does
    /// not need the ini.
    /// </summary>
    public bool CanApply
        => this.IsAvailable && this.HasChanges && (this.IniControlsEnabled || this.OnlyResolutionChanged);

    public bool HasChanges
    {
        get
        {
            if (!this.IsAvailable)
            {
                return false;
            }

            // Building the change parses the selected keys, so every key in the option lists must
            // parse back in BuildChange.
            var change = this.BuildChange();
            return change is not null && !change.IsEmpty;
        }
    }

    /// <summary>True when the pending change does not need the .ini (only the display
    /// resolution changed), so it remains applyable even when the .ini controls are
    /// unavailable.</summary>
    private bool OnlyResolutionChanged
    {
        get
        {
            var change = this.BuildChange();
            return change is not null && !change.IsEmpty && !change.NeedsIni;
        }
    }

    public string? StatusMessage
    {
        get
        {
            if (this._store is null)
            {
                return "Graphics settings are only available on Windows.";
            }

            // The folder check comes before the load status, because the status stays Missing when
            // no load could run.
            if (!this._gameDirectoryValid())
            {
                return "Select your game folder to change graphics settings.";
            }

            // The conflict message shows only when the load status is not Missing, Unreadable or
            // LoadFailed.
            return this._status switch
            {
                GraphicsLoadStatus.IniMissing => "Graphics component missing — verify/repair game files first.",
                GraphicsLoadStatus.IniUnreadable or GraphicsLoadStatus.IniMalformed => "Graphics component can't be read — verify/repair game files first.",
                _ when this._snapshot.AntiAliasingConflict => "Anti-aliasing settings conflict. Choose an anti-aliasing option and apply.",
                _ => null,
            };
        }
    }

    public bool HasStatusMessage => !string.IsNullOrEmpty(this.StatusMessage);

    public string? ResultMessage
    {
        get => this._message;
        private set
        {
            if (Set(ref this._message, value))
            {
                Raise(nameof(this.HasResultMessage));
            }
        }
    }

    public bool HasResultMessage => !string.IsNullOrEmpty(this._message);

    public bool ShowRestartAsAdmin => this._adminNeeded && this._elevation?.CanElevate == true;

    public void Reload()
    {
        this.ResultMessage = null;
        this._adminNeeded = false;
        // Without a store or a valid folder the state resets to Missing with an empty snapshot, so
        // stale options from an earlier folder do not linger.
        if (this._store is null || !this._gameDirectoryValid())
        {
            this._loaded = false;
            this._status = GraphicsLoadStatus.IniMissing;
            this._snapshot = new GraphicsSnapshot();
            this.BuildOptions();
            this.RaiseAll();
            return;
        }

        var result = this._store.Load(this._gameDirectory());
        this._loaded = true;
        this._status = result.Status;
        this._snapshot = result.Snapshot;
        // Options are rebuilt before the notifications are raised, so bindings read the new lists
        // and selections together.
        this.BuildOptions();
        this.RaiseAll();
    }

    /// <summary>
    /// Known options in order, with a "Current …" entry added (first) when the current
    /// value (by <paramref name="currentKey"/> for value settings, <paramref name="valuePresent"/>
    /// for display modes) is outside the known list, or a "Not set" entry when there is no
    /// value. The entry becomes the selection so the displayed value is honest.
    /// </summary>
    private static void Build(
        List<ChoiceOption> known,
        string? currentKey,
        bool valuePresent,
        out IReadOnlyList<ChoiceOption> options,
        out ChoiceOption selected)
    {
        // The known list is copied, so inserting the fallback entry never changes the caller's
        // list.
        var list = new List<ChoiceOption>(known);
        selected = currentKey is null
            ? null!
            : known.FirstOrDefault(o => o.Key == currentKey)!;
        // A known key matches its option; an unknown key that is present gets "Current (custom)";
        // no key and no value gets "Not set". With no key but a value present, the selection stays
        // null.
        if (selected is null && valuePresent || (currentKey is null && !valuePresent))
        {
            // The fallback entry uses the sentinel key, which matches only itself.
            selected = new ChoiceOption(ChoiceOption.CurrentKey, valuePresent ? "Current (custom)" : "Not set");
            // Inserted at index 0, so the fallback appears first in the combobox.
            list.Insert(0, selected);
        }

        options = list;
    }

    // Keys are "{width}x{height}", parsed back by ParseResolution.
    private static string ResolutionKey(Resolution r) => $"{r.Width}x{r.Height}";

    // fps key (.ini value): -1 monitor, -2 double — sorted monitor, unlimited, double, then low → high.
    // The label differs for the sentinels so the key stays the store value.
    private static int FpsSortKey(int v) => v switch
    {
        GraphicsMappings.FpsMonitorRefreshRate => -2,
        GraphicsMappings.FpsUnlimited => -1,
        GraphicsMappings.FpsDoubleRefreshRate => 0,
        _ => v,
    };

    private static string FpsLabel(int v) => v switch
    {
        GraphicsMappings.FpsMonitorRefreshRate => "Monitor Refresh Rate",
        GraphicsMappings.FpsDoubleRefreshRate => "Double Refresh Rate",
        GraphicsMappings.FpsUnlimited => "Unlimited",
        _ => $"{v} FPS",
    };

    private GraphicsChange? BuildChange()
    {
        // The sentinel entry never counts as a change, so the file keeps a value the launcher does
        // not model until the user picks a known one. Options are records, so != compares key and
        // label.
        static bool Changed(ChoiceOption? now, ChoiceOption? initial)
            => now is not null && now.Key != ChoiceOption.CurrentKey && now != initial;

        var change = new GraphicsChange();
        change.Resolution = Changed(this._resolution, this._initialResolution)
            ? ParseResolution(this._resolution!.Key)
            : null;
        change.DisplayMode = Changed(this._displayMode, this._initialDisplayMode)
            ? (DisplayModeChoice)int.Parse(this._displayMode!.Key, CultureInfo.InvariantCulture)
            : null;
        change.AntiAliasing = Changed(this._antiAliasing, this._initialAntiAliasing)
            ? Enum.Parse<AntiAliasingChoice>(this._antiAliasing!.Key)
            : null;
        change.FpsLimit = Changed(this._fps, this._initialFps)
            ? int.Parse(this._fps!.Key, CultureInfo.InvariantCulture)
            : null;
        change.ConsoleGamma = Changed(this._gamma, this._initialGamma)
            ? this._gamma!.Key == "on"
            : null;
        change.HudFov = Changed(this._hud, this._initialHud)
            ? Enum.Parse<HudFovChoice>(this._hud!.Key)
            : null;
        return change;
    }

    private static Resolution ParseResolution(string key)
    {
        // Expects exactly "{width}x{height}", for example "1920x1080" gives 1920 and 1080; a key
        // without 'x' throws on parts[1].
        var parts = key.Split('x');
        return new Resolution(
            int.Parse(parts[0], CultureInfo.InvariantCulture),
            int.Parse(parts[1], CultureInfo.InvariantCulture));
    }

    private void Apply()
    {
        // Rechecked here because the command can still run if its CanExecute state is stale.
        if (this._store is null || !this.CanApply)
        {
            return;
        }

        this.ResultMessage = null;
        this._adminNeeded = false;
        // CanApply guarantees a non-empty change, so the null-forgiving operator holds.
        var result = this._store.Save(this._gameDirectory(), this.BuildChange()!);
        if (result.Success)
        {
            // A successful save re-reads the graphics-setting snapshot.
            this.Reload();
            this.ResultMessage = "Graphics settings applied.";
            return;
        }

        // Only an AccessDenied failure shows the restart option, and only when elevation is
        // possible.
        this._adminNeeded = result.Error == GraphicsSaveError.AccessDenied;
        this.ResultMessage = result.Error switch
        {
            GraphicsSaveError.AccessDenied => LauncherMessages.AdministratorRequired,
            GraphicsSaveError.IniMissing => "Graphics component missing — verify/repair game files first.",
            GraphicsSaveError.IniUnreadable
                or GraphicsSaveError.IniMalformed => "Graphics component can't be read — verify/repair game files first.",
            GraphicsSaveError.ConflictingAntiAliasing => "Choose an anti-aliasing option, then apply.",
            GraphicsSaveError.InvalidValue => "That value isn't supported.",
            _ => "Couldn't save graphics settings. Nothing was changed.",
        };
        // ShowRestartAsAdmin depends on a plain field, so it must be raised by hand together with
        // the command state.
        this.Raise(nameof(this.ShowRestartAsAdmin));
        this._restartAsAdmin.RaiseCanExecuteChanged();
    }

    private void RestartAsAdministrator()
    {
        if (this._elevation is null)
        {
            return;
        }

        switch (this._elevation.TryRestartElevated())
        {
            case ElevationResult.Started:
                // Exits only after the elevated instance has started, so the launcher is not
                // closed before the new one is running.
                this._requestExit?.Invoke();
                break;
            case ElevationResult.Cancelled:
                this.ResultMessage = "Administrator restart was cancelled.";
                break;
            default:
                this.ResultMessage = "Couldn't restart as Administrator.";
                break;
        }
    }

    private void Select(ref ChoiceOption? field, ChoiceOption? value, [CallerMemberName] string? name = null)
    {
        // Set returns false when the value is unchanged, so re-binding the same option leaves the
        // last result message alone.
        if (Set(ref field, value, name))
        {
            // Changing a selection clears the last
            // apply result so the view does not keep green copy beside a new
            // unsaved change.
            this.ResultMessage = null;
            this.RaiseCommandState();
        }
    }

    private void RaiseAll()
    {
        // Every derived property is raised, because a reload can change all of them at once.
        foreach (var name in new[]
        {
            nameof(this.ResolutionOptions), nameof(this.DisplayModeOptions), nameof(this.AntiAliasingOptions),
            nameof(this.FpsOptions), nameof(this.GammaOptions), nameof(this.HudOptions),
            nameof(this.SelectedResolution), nameof(this.SelectedDisplayMode), nameof(this.SelectedAntiAliasing),
            nameof(this.SelectedFps), nameof(this.SelectedGamma), nameof(this.SelectedHud),
            nameof(this.IniControlsEnabled), nameof(this.ResolutionEnabled),
            nameof(this.IsAvailable), nameof(this.StatusMessage), nameof(this.HasStatusMessage),
            nameof(this.ShowRestartAsAdmin),
        })
        {
            this.Raise(name);
        }

        this.RaiseCommandState();
    }

    private void RaiseCommandState()
    {
        this.Raise(nameof(this.CanApply));
        this.Raise(nameof(this.HasChanges));
        this._apply.RaiseCanExecuteChanged();
        this._restartAsAdmin.RaiseCanExecuteChanged();
    }
}
