/*
 * Turns the loaded snapshot into the six option lists of the graphics panel and their selections.
 * For each setting it works out the key of the stored value, or null when that value has no
 * matching choice. It then passes the options, that key and whether any value was stored to Build,
 * which returns the final option list and the selection. At the end every selection is written
 * both as the current value and as the initial value.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using NFSU2Launcher.AppLogic;

namespace NFSU2Launcher.UI.ViewModels;

public sealed partial class GraphicsSettingsViewModel
{
    /// <summary>
    /// Builds the six option lists and their selections from <see cref="_snapshot"/>, with the
    /// keys <see cref="BuildChange"/> parses back; the selections are also the initial values an
    /// apply compares against.
    /// </summary>
    private void BuildOptions()
    {
        // Every key below comes from this snapshot, so a reload must replace _snapshot before this
        // method runs.
        var s = this._snapshot;

        // With no display provider the list is empty, and the stored resolution is still passed on
        // to Build.
        var resolutions = (this._displays?.GetResolutions() ?? [])
            .Select(r => new ChoiceOption(ResolutionKey(r), r.ToString()))
            .ToList();
        // A stored registry value that does not parse gives a null key, even though the presence
        // flag passed below is true.
        var resolutionKey = s.RacingResolutionRaw is { } raw && Resolution.TryFromRegistryValue(raw, out var current)
            ? ResolutionKey(current)
            : null;
        // The presence flag lets Build tell a stored value that has no matching key apart from a
        // value that was never stored.
        Build(resolutions, resolutionKey, s.RacingResolutionRaw is not null, out var resolutionOptions, out var resolution);

        // Each key is the enum's number written as an invariant string, so BuildChange can parse
        // it back to a DisplayModeChoice.
        List<ChoiceOption> displayModes =
        [
            new(Number((int)DisplayModeChoice.Fullscreen), "Fullscreen"),
            new(Number((int)DisplayModeChoice.Borderless), "Borderless"),
            new(Number((int)DisplayModeChoice.Windowed), "Windowed"),
            new(Number((int)DisplayModeChoice.BorderlessFullscreen), "Borderless Fullscreen"),
        ];
        // GraphicsMappings converts the ini's WindowedMode to a choice, and a value it does not
        // map leaves the key null.
        var displayKey = s.WindowedMode is { } windowed && GraphicsMappings.TryDisplayMode(windowed, out var mode)
            ? Number((int)mode)
            : null;
        Build(displayModes, displayKey, s.WindowedMode is not null, out var displayModeOptions, out var displayMode);

        List<ChoiceOption> antiAliasing =
        [
            new(nameof(AntiAliasingChoice.Off), "Off"),
            new(nameof(AntiAliasingChoice.Smaa), "SMAA"),
            new(nameof(AntiAliasingChoice.GameMaximum), "Game maximum (FSAA)"),
        ];
        // The key comes from the FSAA level and the SMAA flag taken together, and the setting
        // counts as stored if either of the two is present.
        Build(antiAliasing, GraphicsMappings.FromAntiAliasing(s.FsaaLevel, s.Smaa)?.ToString(),
            s.FsaaLevel is not null || s.Smaa is not null, out var antiAliasingOptions, out var antiAliasingChoice);

        // The double-refresh value is appended and then made distinct, so it appears exactly once
        // even if the presets already hold it. FpsSortKey sets the display order.
        var fps = GraphicsMappings.FpsPresets
            .Append(GraphicsMappings.FpsDoubleRefreshRate)
            .Distinct()
            .OrderBy(FpsSortKey)
            .Select(v => new ChoiceOption(Number(v), FpsLabel(v)))
            .ToList();
        // A stored limit that matches no preset gives a key that no option has, and Build is left
        // to handle that case.
        Build(fps, s.FpsLimit is { } limit ? Number(limit) : null, s.FpsLimit is not null, out var fpsOptions, out var fpsChoice);

        List<ChoiceOption> gamma = [new("on", "On"), new("off", "Off")];
        // Only 1 and 0 are recognised, so any other stored number gives a null key with the
        // presence flag set.
        var gammaKey = s.ConsoleGamma switch { 1 => "on", 0 => "off", _ => null };
        Build(gamma, gammaKey, s.ConsoleGamma is not null, out var gammaOptions, out var gammaChoice);

        List<ChoiceOption> hud =
        [
            new(nameof(HudFovChoice.ModernWidescreen), "Modern widescreen"),
            new(nameof(HudFovChoice.Original), "Original"),
        ];
        // HUD and FOV must agree. A mixed pair such as (1, 0) matches neither choice and gives a
        // null key.
        var hudKey = (s.FixHud, s.FixFov) switch
        {
            (1, 1) => nameof(HudFovChoice.ModernWidescreen),
            (0, 0) => nameof(HudFovChoice.Original),
            _ => null,
        };
        Build(hud, hudKey, s.FixHud is not null || s.FixFov is not null, out var hudOptions, out var hudChoice);

        // The option lists are replaced before the selections, so each selection is one of the
        // options in its own new list.
        this.ResolutionOptions = resolutionOptions;
        this.DisplayModeOptions = displayModeOptions;
        this.AntiAliasingOptions = antiAliasingOptions;
        this.FpsOptions = fpsOptions;
        this.GammaOptions = gammaOptions;
        this.HudOptions = hudOptions;
        // Each selection is set equal to its initial value, so no setting counts as changed until
        // the user picks another option.
        this._resolution = this._initialResolution = resolution;
        this._displayMode = this._initialDisplayMode = displayMode;
        this._antiAliasing = this._initialAntiAliasing = antiAliasingChoice;
        this._fps = this._initialFps = fpsChoice;
        this._gamma = this._initialGamma = gammaChoice;
        this._hud = this._initialHud = hudChoice;
    }

    /// <summary>
    /// The invariant culture keeps keys the same on every locale, which lets BuildChange parse them
    /// back.
    /// </summary>
    private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);
}
