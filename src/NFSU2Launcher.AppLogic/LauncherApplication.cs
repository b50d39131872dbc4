/*
 * Keeps one immutable launcher state snapshot behind a lock and drives sign-in, server refresh,
 * check, repair and launch workflows against an update server and the local game folder. Every
 * public workflow goes through RunExclusiveAsync, which stamps the state with an operation kind,
 * runs the workflow and clears the kind in a finally block; a request made while busy returns
 * without doing anything. The Check, Repair and launch workflows fetch version metadata and the
 * manifest, validate the directory and scan local files, then repair, write config or launch.
 * Small helpers replace the snapshot under _gate and raise StateChanged after releasing it. The
 * session token and its expiry live only in fields and are read again when launching online.
 */
namespace NFSU2Launcher.AppLogic;

/// <summary>
/// Orchestrates the launcher's Check / Repair / Play workflows.
///
/// The application layer owns no widget code: presentation subscribes to
/// <see cref="StateChanged"/> and reads immutable <see cref="LauncherState"/>
/// snapshots. Core services keep their independence — they only ever see
/// paths, content, and simple objects.
/// </summary>
public sealed class LauncherApplication : IDisposable
{
    /// <summary>
    /// Everything outside this class is reached through this object: settings, clock, directory
    /// detection and validation, the write-access probe, client factories and launch services.
    /// </summary>
    private readonly LauncherApplicationDependencies _deps;
    /// <summary>
    /// Guards _state, _lastScan, the session fields and _lastSignInFailure. Events are raised after
    /// this lock is released, so subscriber code never runs while it is held.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Its token is passed to login and to the online launch. RunExclusiveAsync treats an
    /// OperationCanceledException as a shutdown cancellation only when this source has been
    /// cancelled.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>
    /// This field is only ever reassigned through with-expressions. A snapshot already handed to a
    /// subscriber therefore keeps its values after later changes.
    /// </summary>
    private LauncherState _state;
    /// <summary>
    /// Set by ApplyScanResult and cleared whenever the directory changes or integrity is reset.
    /// </summary>
    private LocalScanResult? _lastScan;
    /// <summary>
    /// A null token means signed out. A non-null token is valid only while LauncherSession.IsValid
    /// accepts it together with _sessionExpiresAt and the current clock.
    /// </summary>
    private string? _sessionToken;
    private DateTimeOffset _sessionExpiresAt;
    /// <summary>
    /// Reset to None at the start of each sign-in attempt that gets past the already-signed-in
    /// check, then set to the category of the outcome.
    /// </summary>
    private SignInFailure _lastSignInFailure;

    /// <summary>
    /// Builds the starting snapshot: server Unknown at the default base URL, integrity NotChecked,
    /// no config status, signed out. No settings or network access happens here.
    /// </summary>
    public LauncherApplication(LauncherApplicationDependencies dependencies)
    {
        _deps = dependencies;
        _state = new LauncherState
        {
            Server = new ServerState(
                ServerStatus.Unknown, false, LauncherConfig.UpdateServerBaseUrl,
                null, null, null, 0, 0, false, null),
            Integrity = new IntegrityState(HealthState.NotChecked, null),
            Config = new ConfigState(null),
            Account = NotSignedIn("Not signed in."),
        };
    }

    public LauncherState State
    {
        // Returns the current snapshot reference under the lock. Callers get a consistent whole
        // even while workflows keep replacing it.
        get { lock (_gate) { return _state; } }
    }

    /// <summary>
    /// Raised whenever the immutable launcher state changes. Presentation
    /// subscribes here and re-reads <see cref="State"/> to repaint.
    /// </summary>
    public event Action<LauncherState>? StateChanged;

    /// <summary>
    /// Raised for every operational log line. Presentation subscribes here
    /// so the application layer never talks to UI log widgets directly.
    /// </summary>
    public event Action<LauncherLogEntry>? LogWritten;

    /// <summary>
    /// Startup initialization: a valid previously saved directory wins, else
    /// the first detected directory is applied and saved.
    /// </summary>
    public void Initialize()
    {
        try
        {
            // A saved directory that fails validation is still applied, with GameDirectoryValid
            // false, and then detection runs. If detection also finds nothing valid, the invalid
            // saved path stays in the state.
            string? savedDirectory = _deps.Settings.LoadGameDirectory();
            if (!string.IsNullOrWhiteSpace(savedDirectory))
            {
                SetGameDirectory(savedDirectory);
                if (State.GameDirectoryValid)
                    return;
            }

            // A detected directory is applied only when it validates. A failed save is logged as a
            // warning, and the directory stays applied anyway.
            string? detected = _deps.DetectGameDirectory();
            if (!string.IsNullOrWhiteSpace(detected) && _deps.IsValidGameDirectory(detected))
            {
                SetGameDirectory(detected);
                (bool saved, string? error) = _deps.Settings.TrySaveGameDirectory(detected);
                Log(saved
                    ? "Detected game directory saved: " + detected
                    : "Warning: could not save detected game directory ("
                        + error + ").");
            }
        }
        catch
        {
            // Startup must never fail because detection or settings threw.
        }
    }

    /// <summary>
    /// Cancels background operations for shutdown.
    /// </summary>
    public void Shutdown()
    {
        // Cancel throws ObjectDisposedException once Dispose has run. Swallowing it lets Shutdown
        // be called again after Dispose.
        try { _lifetime.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        // Cancelling before disposing lets in-flight login or launch calls observe the
        // cancellation.
        Shutdown();
        _lifetime.Dispose();
    }

    /// <summary>
    /// Typing in the folder box marks the directory dirty and resets the
    /// dependent state (scan, integrity). No-op while busy.
    /// </summary>
    public bool SetGameDirectory(string path)
    {
        // Null is treated as empty text so the ordinal comparison and validation below have a
        // string to work on.
        path ??= string.Empty;
        lock (_gate)
        {
            // While a workflow runs, the directory it read at its start stays the one shown.
            if (_state.IsBusy)
                return false;

            // Unchanged text must not reset the health state the user sees.
            if (string.Equals(_state.GameDirectory, path, StringComparison.Ordinal))
                return true;

            // The last scan belongs to the old directory, so it is dropped.
            _lastScan = null;
            // Only Health is reset to NotChecked. The previous IntegritySummary counts stay inside
            // Integrity until the next scan or reset.
            _state = _state with
            {
                GameDirectory = path,
                GameDirectoryValid = IsValidDirectory(path),
                GameFolderIssue = GameFolderIssue.None,
                AdministratorRequired = false,
                GameFolderNotWritable = false,
                Integrity = _state.Integrity with { Health = HealthState.NotChecked },
            };
        }
        // Raised after the lock is released so handlers can read State freely.
        RaiseStateChanged();
        return true;
    }

    /// <summary>
    /// Explicit user selection of a folder: validate, apply, and on success
    /// save. Rejects non-game folders.
    /// </summary>
    public bool SelectGameDirectory(string path)
    {
        lock (_gate)
        {
            if (_state.IsBusy)
                return false;
        }

        // The path is validated exactly as given. A failure leaves the current directory untouched
        // and only flags the folder issue.
        if (!_deps.IsValidGameDirectory(path))
        {
            Mutate(s => s with { GameFolderIssue = GameFolderIssue.MissingExecutable });
            Log("Not a Need for Speed Underground 2 folder (speed2.exe not found): " + path);
            return false;
        }

        if (!SetGameDirectory(path))
            return false;

        (bool saved, string? error) = _deps.Settings.TrySaveGameDirectory(path);
        // A failed save does not undo the selection; the method still returns true.
        Log(saved
            ? "Game directory saved: " + path
            : "Warning: failed to save game directory (" + error + ").");
        return true;
    }

    // ------------------------------------------------------------------
    // Operation entry points
    // ------------------------------------------------------------------

    /// <summary>
    /// Signs the player in to the launcher API. The session token stays in
    /// memory only. Does nothing when an operation is already in progress.
    /// </summary>
    public Task SignInAsync(string account, string password)
    {
        // If another operation is running, the returned task completes without attempting sign-in.
        return RunExclusiveAsync(OperationKind.SigningIn, () => SignInCoreAsync(account, password));
    }

    /// <summary>
    /// The failure category recorded by the most recent sign-in attempt, or
    /// <see cref="SignInFailure.None"/> when that attempt succeeded.
    /// </summary>
    public SignInFailure LastSignInFailure
    {
        get { lock (_gate) { return _lastSignInFailure; } }
    }

    private void SetSignInFailure(SignInFailure failure)
    {
        lock (_gate) { _lastSignInFailure = failure; }
    }

    /// <summary>Drops the session token and reports the signed-out state.</summary>
    public bool SignOut()
    {
        // Signing out while a workflow runs is refused. A workflow reads the token during online
        // launch.
        lock (_gate)
        {
            if (_state.IsBusy)
                return false;

            // Already signed out: returns true without raising events or logging.
            if (_sessionToken is null)
                return true;
        }

        // ClearSession and SetStatus each raise StateChanged, so subscribers see two updates.
        ClearSession("Signed out.");
        SetStatus("Signed out.");
        Log("Signed out.");
        return true;
    }

    private async Task SignInCoreAsync(string account, string password)
    {
        // Any stored token, expired or not, makes this return at once. In that case status and
        // LastSignInFailure keep their previous values.
        if (_sessionToken is not null)
            return;

        SetSignInFailure(SignInFailure.None);
        // Only the account is trimmed. For example, "  bob " becomes "bob", while a password of a
        // single space passes the emptiness check unchanged.
        account = (account ?? string.Empty).Trim();
        if (account.Length == 0 || string.IsNullOrEmpty(password))
        {
            SetSignInFailure(SignInFailure.InvalidCredentials);
            SetStatus("Enter account and password.");
            return;
        }

        SetStatus("Signing in...");

        // The launcher API location is advertised by version.json.
        string apiUrl;
        // Fetching the metadata also refreshes the displayed server state. Any exception here
        // counts as the server being unavailable.
        try
        {
            using (var client = CreateUpdateClient())
            {
                UpdateMetadata metadata = await client.GetVersionMetadataAsync(LauncherConfig.VersionJsonEndpoint);
                SetServerOnline(metadata);
                apiUrl = metadata.LauncherApiUrl;
            }
        }
        catch (Exception ex)
        {
            SetServerOffline(ex.Message);
            SetSignInFailure(SignInFailure.ServerUnavailable);
            SetStatus("Server offline.");
            return;
        }

        // Metadata without a launcher API URL means online login is not offered. This is reported
        // as a separate failure category.
        if (string.IsNullOrWhiteSpace(apiUrl))
        {
            SetSignInFailure(SignInFailure.OnlineUnavailable);
            SetStatus("This server does not offer online login.");
            return;
        }

        // LoginAsync receives the lifetime token. A cancellation during shutdown propagates to
        // RunExclusiveAsync.
        using var api = _deps.CreateApiClient(apiUrl);
        LauncherApiClient.LoginResult result =
            await api.LoginAsync(account, password, _lifetime.Token);

        if (!result.Success)
        {
            // ServiceUnavailable maps to ServerUnavailable. Every other login failure kind is
            // reported as InvalidCredentials.
            SetSignInFailure(result.Failure == LauncherApiClient.LoginFailureKind.ServiceUnavailable
                ? SignInFailure.ServerUnavailable
                : SignInFailure.InvalidCredentials);
            SetStatus(result.Error ?? "Sign-in failed.");
            Log("Sign-in failed: " + result.Error);
            return;
        }

        // The token, its expiry and the account state are written under one lock. A validity check
        // under _gate therefore never sees a token without its expiry.
        lock (_gate)
        {
            _sessionToken = result.Token;
            _sessionExpiresAt = result.ExpiresAt;
            _state = _state with
            {
                Account = new AccountState(true, account, result.ExpiresAt, "Signed in as " + account + "."),
            };
        }
        RaiseStateChanged();
        SetStatus("Signed in.");
        Log("Signed in.");
    }

    /// <summary>
    /// Takes no lock itself. LaunchOnlineAsync calls it inside _gate when it also needs the token.
    /// </summary>
    private bool HasValidSession()
        => LauncherSession.IsValid(_sessionToken, _sessionExpiresAt, _deps.Clock());

    /// <summary>Drops the token and reports the reason.</summary>
    private void ClearSession(string reason)
    {
        lock (_gate)
        {
            _sessionToken = null;
            // The expiry goes back to default together with the token so no stale expiry survives
            // sign-out.
            _sessionExpiresAt = default;
            _state = _state with { Account = NotSignedIn(reason) };
        }
        RaiseStateChanged();
    }

    private static AccountState NotSignedIn(string message)
        => new(false, null, null, message);

    /// <summary>
    /// Fetches server metadata only. Never touches the game directory and
    /// never changes the integrity state.
    /// </summary>
    public Task RefreshServerAsync()
    {
        // The update client is created outside the try block. An exception from reading the
        // override setting reaches RunExclusiveAsync's general handler instead of reporting the
        // server offline.
        return RunExclusiveAsync(OperationKind.RefreshingServer, async () =>
        {
            SetStatus("Contacting update server...");
            using var client = CreateUpdateClient();
            try
            {
                // This also downloads the manifest. If metadata succeeds but the manifest fails,
                // the server is first marked online and then offline.
                await FetchServerStateAsync(client);
                SetStatus("Update server online.");
            }
            catch (Exception ex)
            {
                SetServerOffline(ex.Message);
                SetStatus("Server offline.");
            }
        });
    }

    /// <summary>
    /// Contacts the remote server, scans the local installation against the
    /// remote manifest, and evaluates the CONFIG state. Never writes game
    /// files.
    /// </summary>
    public Task CheckAsync()
    {
        // The Check workflow is passed as a method group; busy handling and the reset of Operation
        // happen in RunExclusiveAsync.
        return RunExclusiveAsync(OperationKind.Checking, CheckCoreAsync);
    }

    /// <summary>Repairs missing and changed files from the update server.</summary>
    public Task RepairAsync()
    {
        return RunExclusiveAsync(OperationKind.Repairing, RepairCoreAsync);
    }

    /// <summary>Launches the game after Check has verified the installation.</summary>
    public Task PlayAsync()
    {
        return RunExclusiveAsync(OperationKind.Playing, () => LaunchCoreAsync(LaunchMode.Normal));
    }

    /// <summary>Launches with online multiplayer. Requires a signed-in session.</summary>
    public Task PlayOnlineAsync()
    {
        return RunExclusiveAsync(OperationKind.PlayingOnline, () => LaunchCoreAsync(LaunchMode.Online));
    }

    // ------------------------------------------------------------------
    // Workflows
    // ------------------------------------------------------------------

    private async Task RunExclusiveAsync(OperationKind kind, Func<Task> operation)
    {
        lock (_gate)
        {
            if (_state.IsBusy) return;
            _state = _state with
            {
                Operation = kind,
                Progress = null,
                AdministratorRequired = false,
                GameFolderNotWritable = false,
                GameDirectoryValid = IsValidDirectory(_state.GameDirectory),
            };
        }
        RaiseStateChanged();

        try
        {
            await operation();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            Log("Operation cancelled: launcher is closing.");
            SetStatus("Cancelled.");
        }
        catch (Exception ex)
        {
            Log("Unexpected error: " + ex.Message);
            SetStatus("Error.");
        }
        finally
        {
            lock (_gate)
            {
                _state = _state with
                {
                    Operation = OperationKind.None,
                    GameDirectoryValid = IsValidDirectory(_state.GameDirectory),
                };
            }
            RaiseStateChanged();
        }
    }

    private async Task CheckCoreAsync()
    {
        // The directory is read once and trimmed, and every later step uses this copy.
        string gameDirectory = State.GameDirectory.Trim();

        SetStatus("Checking installation...");
        using var client = CreateUpdateClient();

        // When the server cannot be reached, integrity and config are cleared because there is no
        // manifest to compare against.
        UpdateMetadata metadata;
        List<ManifestEntry> entries;
        try
        {
            (metadata, entries) = await FetchServerStateAsync(client);
        }
        catch (Exception ex)
        {
            SetServerOffline(ex.Message);
            ResetIntegrity();
            SetConfig(null);
            SetStatus("Server offline.");
            return;
        }

        // Validation comes after the fetch, so server state is refreshed even when the directory
        // is invalid.
        if (!TryValidateGameDirectory(gameDirectory))
            return;

        // The verb shapes progress text; for example, 3 of 10 files shows "Checking 3 / 10...".
        LocalScanResult scan = await ScanAsync(gameDirectory, entries, "Checking");
        ApplyScanResult(scan);

        // ValidateAnyMode takes no launch mode, since Check is not tied to Normal or Online play.
        ConfigValidationResult config = GameConfigWriter.ValidateAnyMode(gameDirectory, metadata);
        SetConfig(config.Status);

        Log($"Scan complete: OK={scan.OkCount} MISSING={scan.MissingCount} " +
            $"CHANGED={scan.ChangedCount} UNSAFE={scan.UnsafeCount} ERROR={scan.ErrorCount}");
        Log($"Config: CONFIG {config.Status}");
        SetStatus(DescribeHealthStatus(scan));
    }

    /// <summary>
    /// Unlike Check, a fetch failure here leaves the integrity and config state as they were.
    /// </summary>
    private async Task RepairCoreAsync()
    {
        string gameDirectory = State.GameDirectory.Trim();

        using var client = CreateUpdateClient();

        UpdateMetadata metadata;
        List<ManifestEntry> entries;
        try
        {
            (metadata, entries) = await FetchServerStateAsync(client);
        }
        catch (Exception ex)
        {
            SetServerOffline(ex.Message);
            SetStatus("Server offline.");
            return;
        }

        if (!TryValidateGameDirectory(gameDirectory))
            return;

        // Repair starts with a fresh scan so only genuinely broken files are
        // fetched and UNSAFE paths are rejected inside RepairService.
        SetStatus("Checking installation...");
        LocalScanResult scan = await ScanAsync(gameDirectory, entries, "Checking");
        ApplyScanResult(scan);

        // Only missing and changed files trigger repair. A scan with only unsafe or error entries
        // ends here with "Nothing to repair.", while health shows Error.
        if (scan.MissingCount == 0 && scan.ChangedCount == 0)
        {
            Log("Nothing to repair.");
            SetStatus("Nothing to repair.");
            return;
        }

        // Write access is probed only once there is actual work to do.
        if (!EnsureWritable(gameDirectory))
            return;

        // Each progress report replaces the status text, for example "Repairing 2 / 5...".
        var progress = new InlineProgress<LauncherProgress>(p =>
            SetProgress(p, $"Repairing {p.Current} / {p.Total}..."));

        // The fresh scan and the metadata's filesBase tell RepairService which files to fetch and
        // from where.
        RepairResult repairResult = await RepairService.RepairAsync(
            gameDirectory, entries, scan, client, metadata.FilesBase, progress);

        Log($"Files needing repair: {repairResult.NeedingRepairCount}, " +
            $"Repaired: {repairResult.RepairedCount}, " +
            $"Failed: {repairResult.FailedCount}");
        foreach (RepairFileResult failed in repairResult.Results.Where(r => !r.Success))
            Log($"  FAILED: {failed.ManifestPath} ({failed.Reason})");

        SetStatus("Rescanning...");
        // The rescan makes integrity reflect what is on disk after the repair, not the repair's
        // own counts.
        LocalScanResult rescan = await ScanAsync(gameDirectory, entries, "Checking");
        ApplyScanResult(rescan);

        ConfigValidationResult config = GameConfigWriter.ValidateAnyMode(gameDirectory, metadata);
        SetConfig(config.Status);

        // The final status follows the repair's FailedCount, not the rescan. With zero failures it
        // reads "Repair complete." whatever the rescan found.
        SetStatus(repairResult.FailedCount == 0 ? "Repair complete." : "Repair failed.");
    }

    private async Task LaunchCoreAsync(LaunchMode mode)
    {
        // Online play without a session can do nothing — refuse before any of
        // the slow integrity work rather than after it.
        if (mode == LaunchMode.Online && !HasValidSession())
        {
            RejectMissingSession();
            return;
        }

        // The trimmed directory is captured once for the whole launch, as in Check and Repair.
        string gameDirectory = State.GameDirectory.Trim();

        using var client = CreateUpdateClient();

        UpdateMetadata metadata;
        List<ManifestEntry> entries;
        try
        {
            (metadata, entries) = await FetchServerStateAsync(client);
        }
        catch (Exception ex)
        {
            SetServerOffline(ex.Message);
            SetStatus("Server offline.");
            return;
        }

        if (!TryValidateGameDirectory(gameDirectory))
            return;

        SetStatus("Checking installation...");
        LocalScanResult scan = await ScanAsync(gameDirectory, entries, "Checking");
        ApplyScanResult(scan);

        // Any non-OK count blocks the launch. For example, Missing 1 and Changed 2 gives "Repair
        // required: 3 files.", Missing 1 alone gives "1 file.", and only unsafe or error entries
        // give "Repair required."
        if (scan.MissingCount != 0 || scan.ChangedCount != 0 || scan.UnsafeCount != 0 || scan.ErrorCount != 0)
        {
            // Config status is refreshed so the display matches the directory even though the
            // launch stops here.
            SetConfig(GameConfigWriter.ValidateAnyMode(gameDirectory, metadata).Status);
            int repairNeeded = scan.MissingCount + scan.ChangedCount;
            string message = repairNeeded > 0
                ? $"Repair required: {repairNeeded} file{(repairNeeded == 1 ? string.Empty : "s")}."
                : "Repair required.";
            Log(message);
            SetStatus(message);
            return;
        }

        // The metadata fetched now decides this, not the metadata seen at sign-in.
        if (mode == LaunchMode.Online && string.IsNullOrWhiteSpace(metadata.LauncherApiUrl))
        {
            Log("ONLINE is not available: the server publishes no launcherApiUrl.");
            SetStatus("Online launch is not available on this server.");
            return;
        }

        // This validation is mode-specific, unlike the any-mode checks used for display elsewhere.
        ConfigValidationResult config = GameConfigWriter.Validate(gameDirectory, metadata, mode);
        // Only MISSING or OUTDATED configs are regenerated; any other non-OK status goes
        // straight to the OK check below and blocks the launch.
        if (config.Status is ConfigStatus.MISSING or ConfigStatus.OUTDATED)
        {
            // The log names the status and mode, for example "Config is CONFIG MISSING for Online;
            // generating scripts/net_u2.ini...".
            Log($"Config is CONFIG {config.Status} for {mode}; generating scripts/net_u2.ini...");
            SetStatus("Preparing multiplayer configuration...");

            string scriptsDirectory = Path.Combine(gameDirectory, "scripts");
            // The scripts folder is probed when it exists; otherwise the game root is probed,
            // since that is where the folder would be created.
            if (!EnsureWritable(Directory.Exists(scriptsDirectory) ? scriptsDirectory : gameDirectory))
            {
                // On a permission problem, EnsureWritable has already set the status. Only the
                // displayed config is refreshed.
                SetConfig(GameConfigWriter.ValidateAnyMode(gameDirectory, metadata).Status);
                return;
            }

            (bool written, string? error, string _) = GameConfigWriter.Write(gameDirectory, metadata, mode);
            if (!written)
            {
                Log("Failed to write configuration: " + error);
                SetConfig(GameConfigWriter.ValidateAnyMode(gameDirectory, metadata).Status);
                SetStatus("Configuration failed.");
                return;
            }

            // The config is revalidated after writing. If it is still not OK, the check below
            // blocks the launch.
            config = GameConfigWriter.Validate(gameDirectory, metadata, mode);
        }

        SetConfig(config.Status);
        if (config.Status != ConfigStatus.OK)
        {
            Log($"Cannot play: CONFIG {config.Status}.");
            SetStatus($"CONFIG {config.Status}.");
            return;
        }

        // Normal mode needs no session. It prepares the launch and runs the game synchronously
        // through RunNormal, taking the status from its result.
        if (mode == LaunchMode.Normal)
        {
            GameLaunchResult result =
                _deps.PrepareLaunch(gameDirectory, entries, scan, metadata, LaunchMode.Normal);
            if (!result.Success)
            {
                Log(result.Message);
                SetStatus("Launch failed.");
                return;
            }

            SetStatus("Launching game...");
            // Relies on a successful PrepareLaunch result carrying an executable path.
            OnlineLaunchResult launched = _deps.OnlineLaunch.RunNormal(result.ExecutablePath!, gameDirectory);
            Log(launched.Detail);
            SetStatus(launched.Status);
            return;
        }

        // Online mode continues with the session check, the grant handshake and the launch.
        await LaunchOnlineAsync(gameDirectory, entries, scan, metadata);
    }

    /// <summary>
    /// Prepares the launch, then runs the online launch grant handshake with
    /// the captured session token.
    /// </summary>
    private async Task LaunchOnlineAsync(
        string gameDirectory, IReadOnlyList<ManifestEntry> entries,
        LocalScanResult scanResult, UpdateMetadata metadata)
    {
        string? token;
        // The validity check and the token read happen under one lock, so the token used is the
        // one that was checked.
        lock (_gate)
        {
            token = HasValidSession() ? _sessionToken : null;
        }

        if (token is null)
        {
            // The session can expire between the button press and here.
            RejectMissingSession();
            return;
        }

        // Preparation runs only after the token check, so a missing session costs no preparation
        // work.
        GameLaunchResult result =
            _deps.PrepareLaunch(gameDirectory, entries, scanResult, metadata, LaunchMode.Online);
        if (!result.Success)
        {
            Log(result.Message);
            SetStatus("Launch failed.");
            return;
        }

        SetStatus("Launching game...");
        using LauncherApiClient api = _deps.CreateApiClient(metadata.LauncherApiUrl);

        // Each handshake message goes to both the status line and the log as it arrives.
        var reporter = new InlineProgress<string>(message =>
        {
            SetStatus(message);
            Log(message);
        });

        // The grant delegate captures the token and the API client. Each call RunAsync makes
        // reuses them and is cancelled by the lifetime token.
        OnlineLaunchResult outcome = await _deps.OnlineLaunch.RunAsync(
            result.ExecutablePath!,
            Path.GetFullPath(gameDirectory),
            ct => api.RequestGrantAsync(token, ct),
            reporter,
            _lifetime.Token);

        // Status and detail are logged together. Only the status is shown, and the detail decides
        // the session handling below.
        Log(outcome.Status + " (" + outcome.Detail + ")");
        SetStatus(outcome.Status);

        // A 401 from the API means the session expired, so the next online
        // launch must sign in again.
        if (outcome.Detail == "api_status_401")
            ClearSession("Session expired. Sign in again.");
    }

    /// <summary>
    /// A stored but invalid token is cleared so the account shows as expired. The sign-in prompt is
    /// set last so it is the status the user sees.
    /// </summary>
    private void RejectMissingSession()
    {
        if (_sessionToken is not null)
            ClearSession("Session expired. Sign in again.");
        SetStatus("Sign in to play online.");
    }

    // ------------------------------------------------------------------
    // Shared steps
    // ------------------------------------------------------------------

    /// <summary>
    /// Picks up the update-server override (if any) and returns an update
    /// client against it. Separated from fetching so callers may keep the
    /// client's lifetime under direct control.
    /// </summary>
    private UpdateClient CreateUpdateClient()
    {
        // The override is reread each time a client is created, so a changed setting takes effect
        // on the next operation. The base URL is published before any request is made.
        string baseUrl = _deps.Settings.LoadUpdateServerOverride() ?? LauncherConfig.UpdateServerBaseUrl;
        Mutate(s => s with { Server = s.Server with { BaseUrl = baseUrl } });
        return _deps.CreateUpdateClient(baseUrl);
    }

    /// <summary>Fetches version.json and the manifest from the update server.</summary>
    private async Task<(UpdateMetadata Metadata, List<ManifestEntry> Entries)> FetchServerStateAsync(
        UpdateClient client)
    {
        // The server is marked online before the required fields are checked. A missing manifest
        // or filesBase then throws, and the caller's offline handling replaces the online state.
        UpdateMetadata metadata = await client.GetVersionMetadataAsync(LauncherConfig.VersionJsonEndpoint);
        SetServerOnline(metadata);

        if (string.IsNullOrWhiteSpace(metadata.Manifest))
            throw new InvalidOperationException("version.json is missing a manifest filename.");
        if (string.IsNullOrWhiteSpace(metadata.FilesBase))
            throw new InvalidOperationException("version.json is missing filesBase.");

        string manifestText = await client.GetManifestTextAsync(metadata.Manifest);
        // The entry count is published for display once the manifest parses.
        List<ManifestEntry> entries = ManifestParser.Parse(manifestText);
        Mutate(s => s with { Server = s.Server with { ManifestEntryCount = entries.Count } });
        return (metadata, entries);
    }

    private Task<LocalScanResult> ScanAsync(
        string gameDirectory, IReadOnlyList<ManifestEntry> entries, string verb)
    {
        // Both the repair progress and this one report through SetProgress, so progress and status
        // always change in one snapshot.
        var progress = new InlineProgress<LauncherProgress>(p =>
            SetProgress(p, $"{verb} {p.Current} / {p.Total}..."));
        // The scan runs on the thread pool. InlineProgress reports synchronously, so StateChanged
        // can fire from a pool thread during the scan.
        return Task.Run(() => LocalInstallScanner.Scan(gameDirectory, entries, progress));
    }

    private bool TryValidateGameDirectory(string gameDirectory)
    {
        if (IsValidDirectory(gameDirectory))
            return true;

        // On an invalid directory, integrity and config are cleared so no result from an earlier
        // directory stays visible.
        ResetIntegrity();
        SetConfig(null);
        Log("Select a valid game directory.");
        SetStatus("Select a valid game directory.");
        return false;
    }

    /// <summary>
    /// Trims before delegating, so surrounding whitespace does not fail validation.
    /// </summary>
    private bool IsValidDirectory(string path) => _deps.IsValidGameDirectory(path.Trim());

    /// <summary>Verifies the folder can be written; reports elevation/permission problems.</summary>
    private bool EnsureWritable(string directory)
    {
        // Any result other than Writable or ElevationRequired is treated as not writable.
        switch (_deps.ProbeWriteAccess(directory))
        {
            case WriteAccess.Writable:
                return true;
            case WriteAccess.ElevationRequired:
                Mutate(s => s with { AdministratorRequired = true });
                Log(LauncherMessages.AdministratorRequired);
                SetStatus(LauncherMessages.AdministratorRequired);
                return false;
            default:
                Mutate(s => s with { GameFolderNotWritable = true });
                Log(LauncherMessages.GameFolderNotWritable);
                SetStatus(LauncherMessages.GameFolderNotWritable);
                return false;
        }
    }

    // ------------------------------------------------------------------
    // State mutation
    // ------------------------------------------------------------------

    private static HealthState DetermineHealthState(LocalScanResult scan)
    {
        // Unsafe and error entries outrank missing and changed ones. For example, 1 unsafe with 5
        // missing gives Error, not RepairRequired.
        if (scan.UnsafeCount > 0 || scan.ErrorCount > 0)
            return HealthState.Error;
        if (scan.MissingCount > 0 || scan.ChangedCount > 0)
            return HealthState.RepairRequired;
        return HealthState.Healthy;
    }

    /// <summary>
    /// The RepairRequired count adds missing and changed files, matching what Repair would fetch.
    /// </summary>
    private static string DescribeHealthStatus(LocalScanResult scan) => DetermineHealthState(scan) switch
    {
        HealthState.Healthy => "Check complete: installation healthy.",
        HealthState.RepairRequired => $"Repair required: {scan.MissingCount + scan.ChangedCount} file(s).",
        HealthState.Error => "Unsafe or unreadable files detected; automatic repair not available.",
        _ => "Check complete.",
    };

    /// <summary>
    /// Stores the scan and replaces the whole integrity state in one lock, so health and counts
    /// never disagree.
    /// </summary>
    private void ApplyScanResult(LocalScanResult scan)
    {
        lock (_gate)
        {
            _lastScan = scan;
            _state = _state with
            {
                Integrity = new IntegrityState(
                    DetermineHealthState(scan),
                    new IntegritySummary(
                        scan.ManagedCount,
                        scan.OkCount,
                        scan.MissingCount,
                        scan.ChangedCount,
                        scan.UnsafeCount,
                        scan.ErrorCount)),
            };
        }
        RaiseStateChanged();
    }

    private void ResetIntegrity()
    {
        lock (_gate)
        {
            _lastScan = null;
            // Unlike SetGameDirectory, this also drops the summary counts.
            _state = _state with { Integrity = new IntegrityState(HealthState.NotChecked, null) };
        }
        RaiseStateChanged();
    }

    private void SetConfig(ConfigStatus? status)
        => Mutate(s => s with { Config = new ConfigState(status) });

    private void SetStatus(string text)
        => Mutate(s => s with { StatusText = text });

    /// <summary>
    /// Progress and status are set in one snapshot and raise a single event.
    /// </summary>
    private void SetProgress(LauncherProgress p, string status)
        => Mutate(s => s with { Progress = new ProgressState(p.Current, p.Total), StatusText = status });

    /// <summary>
    /// The error is cleared and OnlineLoginOffered is derived from whether the metadata publishes a
    /// launcher API URL.
    /// </summary>
    private void SetServerOnline(UpdateMetadata metadata) => Mutate(s => s with
    {
        Server = s.Server with
        {
            Status = ServerStatus.Online,
            HasMetadata = true,
            Channel = metadata.Channel,
            Version = metadata.Version,
            GameHost = metadata.GameHost,
            BootstrapPort = metadata.BootstrapPort,
            OnlineLoginOffered = !string.IsNullOrWhiteSpace(metadata.LauncherApiUrl),
            Error = null,
        },
    });

    private void SetServerOffline(string reason)
    {
        // Only status and error change, so the last known channel, version and host stay visible.
        Mutate(s => s with
        {
            Server = s.Server with { Status = ServerStatus.Offline, Error = reason },
        });
        Log("Update server offline: " + reason);
    }

    /// <summary>
    /// The change runs under the lock against the current snapshot, so updates from progress
    /// threads are not lost. The event is raised after release with whatever State is current by
    /// then.
    /// </summary>
    private void Mutate(Func<LauncherState, LauncherState> change)
    {
        lock (_gate)
        {
            _state = change(_state);
        }
        RaiseStateChanged();
    }

    /// <summary>
    /// Passes the snapshot read at invoke time rather than a copy captured when the change was
    /// made.
    /// </summary>
    private void RaiseStateChanged() => StateChanged?.Invoke(State);

    /// <summary>
    /// Each entry is timestamped with the dependency clock, the same clock used for session expiry.
    /// </summary>
    private void Log(string message) => LogWritten?.Invoke(new LauncherLogEntry(_deps.Clock(), message));

    /// <summary>
    /// Progress sink posting updates through an <see cref="Action{T}"/>.
    ///
    /// This deliberately avoids <see cref="Progress{T}"/>'s automatic context
    /// capture. Each call site supplies its own lambda, so reporting happens
    /// synchronously on the reporting thread with no marshalling.
    /// </summary>
    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
    {
        /// <summary>
        /// Calls the supplied action directly on the reporting thread.
        /// </summary>
        public void Report(T value) => report(value);
    }
}
