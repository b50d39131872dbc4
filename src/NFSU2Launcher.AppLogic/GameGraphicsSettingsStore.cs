using System.Globalization;

namespace NFSU2Launcher.AppLogic;

/// <summary>
/// The visible graphics settings, read and — on an apply only — written exactly.
///
/// Resolution and FSAA live in the game's registry values; the widescreen-fix INI carries display
/// mode, FPS, console gamma, HUD/FOV and `SMAA`. A change to one registry value never rewrites
/// the other.
/// </summary>
public sealed class GameGraphicsSettingsStore : IGameGraphicsSettingsStore
{
    public const string ResolutionValue = "g_RacingResolution";
    public const string FsaaValue = "g_FSAALevel";

    /// <summary>The directory under the game's directory the widescreen fix reads its config from.</summary>
    public const string IniRelativeDirectory = "scripts";

    public const string IniFileName = "NFSUnderground2.WidescreenFix.ini";

    /// <summary>
    /// The fix's section names, used exactly as written.
    /// </summary>
    private const string Main = "MAIN";
    private const string Misc = "MISC";
    private const string Graphics = "GRAPHICS";

    private readonly IGameRegistryValues _registry;

    public GameGraphicsSettingsStore(IGameRegistryValues registry)
    {
        _registry = registry;
    }

    public static string IniPath(string gameDirectory) =>
        Path.Combine(gameDirectory, IniRelativeDirectory, IniFileName);

    public GraphicsLoadResult Load(string gameDirectory)
    {
        (GraphicsLoadStatus status, WidescreenIniDocument? ini) = ReadIni(gameDirectory);
        return new GraphicsLoadResult(status, BuildSnapshot(ini));
    }

    public GraphicsSaveResult Save(string gameDirectory, GraphicsChange change)
    {
        if (change.IsEmpty)
        {
            return GraphicsSaveResult.Fail(GraphicsSaveError.NothingToSave);
        }

        // All validation happens before anything is read or written, so an invalid value never
        // leaves a partial change behind.
        if (change.FpsLimit is { } fpsCheck && !GraphicsMappings.IsValidFpsLimit(fpsCheck))
        {
            return GraphicsSaveResult.Fail(GraphicsSaveError.InvalidValue);
        }

        if (change.Resolution is { IsValid: false })
        {
            return GraphicsSaveResult.Fail(GraphicsSaveError.InvalidValue);
        }

        // Any change to the fix's file needs it readable: windowed mode, FPS, SMAA, gamma and the
        // HUD/FOV switch. Only a resolution-only change leaves it untouched.
        WidescreenIniDocument? document = null;
        // Anti-aliasing also requires the document, because its SMAA half lives in the INI. The
        // dereferences with ! below rely on NeedsIni covering every INI field.
        if (change.NeedsIni)
        {
            (GraphicsLoadStatus status, WidescreenIniDocument? ini) = ReadIni(gameDirectory);
            switch (status)
            {
                case GraphicsLoadStatus.Ok:
                    document = ini;
                    break;

                case GraphicsLoadStatus.IniMissing:
                    return GraphicsSaveResult.Fail(GraphicsSaveError.IniMissing);

                case GraphicsLoadStatus.IniMalformed:
                    return GraphicsSaveResult.Fail(GraphicsSaveError.IniMalformed);

                default:
                    return GraphicsSaveResult.Fail(GraphicsSaveError.IniUnreadable);
            }
        }

        // Read only after the INI has loaded, so the conflict check sees the same document that
        // will be written.
        GraphicsSnapshot snapshot = BuildSnapshot(document);

        // An INI write that leaves anti-aliasing unchosen is refused while the stored pair
        // conflicts; an explicit anti-aliasing choice resolves it.
        if (change.NeedsIni
            && change.AntiAliasing is null
            && snapshot.AntiAliasingConflict)
        {
            return GraphicsSaveResult.Fail(GraphicsSaveError.ConflictingAntiAliasing);
        }

        // ----- all decisions made; only now does anything get written ---------------------------

        List<(string Name, uint Value)> registryWrites = new();

        if (change.Resolution is { } resolution)
        {
            // The value is encoded only here, after IsValid was checked above, so ToRegistryValue
            // does not throw.
            registryWrites.Add((ResolutionValue, resolution.ToRegistryValue()));
        }

        if (change.AntiAliasing is { } antiAliasing)
        {
            (uint fsaa, int smaa) = GraphicsMappings.ToAntiAliasing(antiAliasing);
            registryWrites.Add((FsaaValue, fsaa));
            document!.Set(Graphics, "SMAA", smaa.ToString(CultureInfo.InvariantCulture));
        }

        if (change.DisplayMode is { } displayMode)
        {
            // The enum value is written as the number itself. For example, DisplayModeChoice value
            // 2 becomes WindowedMode=2.
            document!.Set(Misc, "WindowedMode", GraphicsMappings.ToWindowedMode(displayMode).ToString(CultureInfo.InvariantCulture));
        }

        if (change.ConsoleGamma is { } gamma)
        {
            document!.Set(Graphics, "ConsoleGamma", gamma ? "1" : "0");
        }

        if (change.FpsLimit is { } fps)
        {
            // Written to the section that already holds FPSLimit, MISC when none does, so the
            // read and the write agree.
            string target = document!.FindSectionOf("FPSLimit") ?? Misc;
            document.Set(target, "FPSLimit", fps.ToString(CultureInfo.InvariantCulture));
        }

        if (change.HudFov is { } hudFov)
        {
            // On sets both switches and the automatic HUD constraint; off clears both switches.
            string value = hudFov == HudFovChoice.ModernWidescreen ? "1" : "0";
            document!.Set(Main, "FixHUD", value);
            document!.Set(Main, "FixFOV", value);
            if (hudFov == HudFovChoice.ModernWidescreen)
            {
                // Turning HUD/FOV off leaves any existing HudAspectRatioConstraint in place.
                document!.Set(Main, "HudAspectRatioConstraint", "Auto");
            }
        }

        return Commit(gameDirectory, document, registryWrites);
    }

    private GraphicsSaveResult Commit(
        string gameDirectory,
        WidescreenIniDocument? document,
        List<(string Name, uint Value)> registryWrites)
    {
        string? temporary = null;
        List<(string Name, uint? Previous)> written = new();

        try
        {
            if (document is not null)
            {
                // The new INI is written next to the original first. The original stays intact
                // until the registry writes have succeeded.
                temporary = IniPath(gameDirectory) + ".launcher-tmp";
                File.WriteAllBytes(temporary, document.ToBytes());
            }

            try
            {
                foreach ((string name, uint value) in registryWrites)
                {
                    // The old value is read before writing so it can be restored. If it could not
                    // be read, it stays null and RollBack skips that value.
                    uint? previous = SafeGetDword(name);
                    _registry.SetDword(name, value);
                    written.Add((name, previous));
                }
            }
            catch (Exception ex)
            {
                // Undoes only the values already written, then rethrows as IOException so the
                // outer handler reports WriteFailed.
                RollBack(written);
                throw new IOException("Registry write failed.", ex);
            }

            if (temporary is not null)
            {
                try
                {
                    // Replace requires the target to exist. ReadIni confirmed that it did, so a
                    // file deleted in between shows up here as a failure and triggers rollback.
                    File.Replace(temporary, IniPath(gameDirectory), destinationBackupFileName: null);
                    // Cleared so the finally block does not delete a temporary file that has
                    // become the live INI.
                    temporary = null;
                }
                catch
                {
                    // The registry is restored and the original INI was never touched, so nothing
                    // from this save remains.
                    RollBack(written);
                    throw;
                }
            }

            return GraphicsSaveResult.Saved;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            return GraphicsSaveResult.Fail(GraphicsSaveError.AccessDenied);
        }
        catch
        {
            return GraphicsSaveResult.Fail(GraphicsSaveError.WriteFailed);
        }
        finally
        {
            if (temporary is not null)
            {
                try
                {
                    File.Delete(temporary);
                }
                catch
                {
                    // Leftover temporary copy is inert — game never reads it.
                }
            }
        }
    }

    private void RollBack(List<(string Name, uint? Previous)> applied)
    {
        foreach ((string name, uint? previous) in applied)
        {
            try
            {
                // A value that had no readable previous value is left as newly written. It is not
                // deleted.
                if (previous is { } value)
                {
                    _registry.SetDword(name, value);
                }
            }
            catch
            {
                // Best effort.
            }
        }
    }

    private (GraphicsLoadStatus Status, WidescreenIniDocument? Document) ReadIni(string gameDirectory)
    {
        string path = IniPath(gameDirectory);
        byte[] bytes;
        try
        {
            // Tells a missing file apart from a read error, so the caller can report IniMissing
            // separately from IniUnreadable.
            if (!File.Exists(path))
            {
                return (GraphicsLoadStatus.IniMissing, null);
            }

            bytes = File.ReadAllBytes(path);
        }
        catch
        {
            return (GraphicsLoadStatus.IniUnreadable, null);
        }

        return WidescreenIniDocument.TryParse(bytes, out WidescreenIniDocument? document)
            ? (GraphicsLoadStatus.Ok, document)
            : (GraphicsLoadStatus.IniMalformed, null);
    }

    private GraphicsSnapshot BuildSnapshot(WidescreenIniDocument? ini)
    {
        return new GraphicsSnapshot
        {
            RacingResolutionRaw = SafeGetDword(ResolutionValue),
            FsaaLevel = SafeGetDword(FsaaValue),
            WindowedMode = Int(ini, Misc, "WindowedMode"),

            // Read from the same section a write would go to.
            FpsLimit = Int(ini, ini?.FindSectionOf("FPSLimit") ?? Misc, "FPSLimit"),

            ConsoleGamma = Int(ini, Graphics, "ConsoleGamma"),
            Smaa = Int(ini, Graphics, "SMAA"),
            FixHud = Int(ini, Main, "FixHUD"),
            FixFov = Int(ini, Main, "FixFOV"),
        };
    }

    private uint? SafeGetDword(string name)
    {
        try
        {
            return _registry.GetDword(name);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Integer parsing: trimmed, invariant, signed.</summary>
    private static int? Int(WidescreenIniDocument? ini, string section, string key) =>
        int.TryParse(ini?.Get(section, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            ? value
            : null;
}
