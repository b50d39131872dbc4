/*
 * Main-window view model that turns LauncherApplication state and AccountService sign-in data into
 * a LauncherPresentation via LauncherPresenter.Present, then exposes its fields as bindable
 * properties and commands. State and remembered-account events can arrive from any thread.
 * ScheduleRefresh merges them into one posted RefreshNow on the UI dispatcher, which rebuilds the
 * presentation, raises every dependent property and re-queries the command predicates. A parallel
 * path does the same for the optional self-update service. After construction, call StartAsync; it
 * may hold back the rest of startup until SelectGameDirectory receives a valid folder, and
 * Shutdown unsubscribes, cancels pending work and shuts the application down.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using NFSU2Launcher.AppLogic;
using NFSU2Launcher.AppLogic.Updates;
using NFSU2Launcher.UI.Presentation;

namespace NFSU2Launcher.UI.ViewModels
{
    public sealed class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Cancelled by Shutdown; its token goes to sign-in, session, update check and download
        /// calls so they can stop once the window is closing.
        /// </summary>
        private readonly CancellationTokenSource _closing = new();
        private readonly LauncherApplication _app;
        private readonly AccountService _accounts;
        private readonly IUiDispatcher _ui;
        /// <summary>
        /// 0/1 flag flipped with Interlocked.Exchange in ScheduleRefresh; while it is 1 a refresh
        /// is already queued, so further state events add no extra post.
        /// </summary>
        private int _refreshPending;
        /// <summary>
        /// Volatile because Shutdown writes it while event handlers and thread-pool work read it.
        /// </summary>
        private volatile bool _closed;

        private LauncherPresentation _presentation;
        /// <summary>
        /// Operation seen by the previous RefreshNow, compared with the new one to detect the
        /// moment a repair finishes.
        /// </summary>
        private OperationKind _lastOperation;
        private string _accountName = string.Empty;
        private bool _rememberMe = true;
        /// <summary>
        /// True while the user has asked to enter another account; passed to the presenter through
        /// CurrentAccountInput and cleared on successful sign-in or forget.
        /// </summary>
        private bool _useDifferentAccount;
        private string? _accountMessage;
        private bool _isSettingsOpen;
        /// <summary>
        /// Game directory the graphics settings were last loaded for; RefreshNow reloads them when
        /// the open settings panel sees a different directory.
        /// </summary>
        private string _lastGraphicsDirectory = string.Empty;
        /// <summary>
        /// Incremented once per repair that ends with a Ready hero, so a binding can react to each
        /// change of the count.
        /// </summary>
        private int _pulseCount;

        private readonly DelegateCommand _play;
        private readonly DelegateCommand _playOnline;
        private readonly DelegateCommand _repair;
        private readonly DelegateCommand _check;
        private readonly DelegateCommand _signOut;
        private readonly DelegateCommand _signInRemembered;
        private readonly DelegateCommand _restartAsAdmin;
        private readonly IElevationService? _elevation;

        // Launcher self-update.
        private readonly LauncherUpdateService? _updates;
        /// <summary>
        /// Acknowledged once in StartAsync; any exception it throws is ignored.
        /// </summary>
        private readonly IUpdateHealthReporter? _health;
        /// <summary>
        /// Optional work run on the thread pool just before the automatic update check.
        /// </summary>
        private readonly Action? _updateMaintenance;
        private readonly DelegateCommand _checkUpdates;
        private readonly DelegateCommand _downloadUpdate;
        private readonly DelegateCommand _applyUpdate;
        /// <summary>
        /// Newest state pushed by the update service, null when there is none; written by
        /// OnUpdateChanged on whatever thread raises Changed.
        /// </summary>
        private LauncherUpdateState? _updateState;
        /// <summary>
        /// Same coalescing flag as _refreshPending, used for update notifications.
        /// </summary>
        private int _updateRefreshPending;
        /// <summary>
        /// Lets StartUpdateCheck start its automatic check at most once per instance.
        /// </summary>
        private int _updateCheckStarted;

        /// <summary>
        /// Update wiring comes first, then the application and account services, then the
        /// presentation-based commands, and event subscriptions to the application and accounts are
        /// made last, once their handlers have every field they touch.
        /// </summary>
        public MainViewModel(LauncherApplication app, AccountService accounts, IUiDispatcher ui,
            IGameGraphicsSettingsStore? graphicsStore = null, IDisplayModeProvider? displayModes = null,
            IElevationService? elevation = null, LauncherUpdateService? updates = null,
            IUpdateHealthReporter? health = null, Action? updateMaintenance = null)
        {
            _updates = updates;
            _health = health;
            _updateMaintenance = updateMaintenance;
            _updateState = updates?.State;
            // Checking is offered only when an update service exists and no check, download,
            // verification or apply is in progress.
            _checkUpdates = new DelegateCommand(
                () => RunUpdate(ct => _updates!.CheckAsync(ct)),
                () => _updates is not null && !IsUpdateBusy);
            _downloadUpdate = new DelegateCommand(
                () => RunUpdate(ct => _updates!.DownloadAsync(ct)),
                () => CanDownloadUpdate);
            _applyUpdate = new DelegateCommand(ApplyUpdate, () => CanApplyUpdate);
            CheckForUpdatesCommand = _checkUpdates;
            DownloadUpdateCommand = _downloadUpdate;
            UpdateAndRestartCommand = _applyUpdate;
            if (updates is not null)
            {
                updates.Changed += OnUpdateChanged;
            }
            _app = app;
            _accounts = accounts;
            _ui = ui;
            _elevation = elevation;
            // The graphics view model reads the game directory and its validity through delegates,
            // so each call sees the current application state rather than a copy taken here.
            Graphics = new GraphicsSettingsViewModel(graphicsStore, displayModes, elevation,
                () => _app.State.GameDirectory,
                () => _app.State.GameDirectoryValid,
                () => CloseRequested?.Invoke());
            // A first presentation is built here so the command predicates below never read a null
            // _presentation.
            _presentation = LauncherPresenter.Present(app.State, CurrentAccountInput());

            // Play, repair and check discard their tasks; online play and remembered sign-in go
            // through Run so their exceptions are swallowed. Every predicate reads _presentation,
            // which RefreshNow replaces before re-querying them.
            _play = new DelegateCommand(() => { _ = _app.PlayAsync(); }, () => _presentation.CanPlay);
            _playOnline = new DelegateCommand(() => Run(PlayOnlineAsync), () => _presentation.CanPlayOnline);
            _repair = new DelegateCommand(() => { _ = _app.RepairAsync(); }, () => _presentation.CanRepair);
            _check = new DelegateCommand(() => { _ = _app.CheckAsync(); }, () => _presentation.CanCheck);
            _signOut = new DelegateCommand(() => _accounts.SignOut(), () => _presentation.CanSignInOrOut);
            _signInRemembered = new DelegateCommand(() => Run(SignInRememberedAsync), () => _presentation.CanSignInOrOut);

            PlayCommand = _play;
            PlayOnlineCommand = _playOnline;
            RepairCommand = _repair;
            CheckCommand = _check;
            SignOutCommand = _signOut;
            SignInRememberedCommand = _signInRemembered;
            ForgetAccountCommand = new DelegateCommand(ForgetAccount);
            UseDifferentAccountCommand = new DelegateCommand(UseDifferentAccount);
            _restartAsAdmin = new DelegateCommand(RestartAsAdministrator, () => ShowRestartAsAdmin);
            RestartAsAdministratorCommand = _restartAsAdmin;
            ToggleSettingsCommand = new DelegateCommand(() => IsSettingsOpen = !IsSettingsOpen);
            CloseSettingsCommand = new DelegateCommand(() => IsSettingsOpen = false);
            // Seeded from the current state so that a repair already running at construction is
            // still detected as finished later.
            _lastOperation = app.State.Operation;

            _app.StateChanged += OnStateChanged;
            _accounts.RememberedChanged += OnRememberedChanged;
        }

        public ICommand PlayCommand { get; }
        public ICommand PlayOnlineCommand { get; }
        public ICommand RepairCommand { get; }
        public ICommand CheckCommand { get; }
        public ICommand SignOutCommand { get; }
        public ICommand SignInRememberedCommand { get; }
        public ICommand ForgetAccountCommand { get; }
        public ICommand UseDifferentAccountCommand { get; }
        public ICommand RestartAsAdministratorCommand { get; }
        public GraphicsSettingsViewModel Graphics { get; }
        public ICommand ToggleSettingsCommand { get; }
        public ICommand CloseSettingsCommand { get; }
        public ICommand CheckForUpdatesCommand { get; }
        public ICommand DownloadUpdateCommand { get; }
        public ICommand UpdateAndRestartCommand { get; }
        public event Action? CloseRequested;
        public event Action? FolderPickerRequested;
        private bool _folderPromptDone;
        private bool _startupDeferred;

        public LauncherPresentation Presentation => _presentation;
        public string VersionText { get; } = "v" + LauncherVersion;
        public string LauncherVersionText { get; } = "NFS Underground 2 Launcher " + LauncherVersion;
        public string HeroText => _presentation.HeroText;
        public string HeroSubText => _presentation.HeroSubText;
        /// <summary>
        /// The sub-text is hidden while busy even if the presenter supplies one.
        /// </summary>
        public bool HasHeroSubText => !string.IsNullOrEmpty(_presentation.HeroSubText) && !_presentation.IsBusy;

        public bool IsHeroReady => _presentation.Hero == HeroKind.Ready;
        public bool IsHeroAttention => _presentation.Hero == HeroKind.Attention;
        public bool IsHeroProblem => _presentation.Hero == HeroKind.Problem;
        public bool IsHeroBusy => _presentation.Hero == HeroKind.Busy;

        public ActivityMode Activity => _presentation.Activity;
        public bool NeedsGameFolder => _presentation.NeedsGameFolder;
        public bool ShowRepair => _presentation.ShowRepair;
        /// <summary>
        /// Check is offered only when idle, a folder is set, repair is not offered and the hero is
        /// not Ready, for example in the Attention or Problem state.
        /// </summary>
        public bool ShowCheck => !_presentation.IsBusy && !_presentation.NeedsGameFolder && !_presentation.ShowRepair && !IsHeroReady;

        public string ServerText => _presentation.ServerText;
        public bool IsServerOnline => _presentation.Server == ServerIndicator.Online;
        public bool IsServerOffline => _presentation.Server == ServerIndicator.Offline;
        public bool IsServerConnecting => _presentation.Server == ServerIndicator.Connecting;

        public bool IsSignedIn => _presentation.Account == AccountMode.SignedIn;
        public bool IsSigningIn => _presentation.Account == AccountMode.SigningIn;
        public bool IsRememberedMode => _presentation.Account == AccountMode.Remembered;
        public bool IsFormMode => _presentation.Account == AccountMode.Form;
        public string SignedInAccount => _presentation.SignedInAccount ?? string.Empty;
        /// <summary>
        /// Read straight from the account service rather than the presentation; it is still
        /// re-raised with the presentation properties.
        /// </summary>
        public string RememberedAccount => _accounts.RememberedAccount ?? string.Empty;
        public bool CanRemember => _accounts.CanRemember;
        public bool HasRemembered => _accounts.HasRemembered;

        public string? Notice => _presentation.Notice;
        public bool HasNotice => !string.IsNullOrEmpty(_presentation.Notice);
        public bool IsNoticeWarning => _presentation.NoticeKind == NoticeKind.Warning;

        public bool ShowOnlineHint => !_presentation.IsBusy && !IsSignedIn && !_presentation.NeedsGameFolder;

        public string GameDirectory => _app.State.GameDirectory;
        public bool CanChangeGameDirectory => _presentation.CanChangeGameDirectory;

        public static string LauncherVersion { get; } = ResolveVersion();

        private static string ResolveVersion()
        {
            var version = typeof(MainViewModel).Assembly.GetName().Version;
            return version is null ? string.Empty : $"{version.Major}.{version.Minor}.{version.Build}";
        }

        /// <summary>
        /// Offered only when the application needs administrator rights, nothing is running, and an
        /// elevation service exists that reports it can elevate.
        /// </summary>
        public bool ShowRestartAsAdmin => _app.State.AdministratorRequired && !_presentation.IsBusy && _elevation?.CanElevate == true;

        public int PulseCount
        {
            get => _pulseCount;
            private set => Set(ref _pulseCount, value);
        }

        /// <summary>
        /// No service or no state yet both count as Idle.
        /// </summary>
        private LauncherUpdatePhase UpdatePhase => _updateState?.Phase ?? LauncherUpdatePhase.Idle;

        /// <summary>
        /// These are the phases in which a new check is refused.
        /// </summary>
        private bool IsUpdateBusy => UpdatePhase is LauncherUpdatePhase.Checking or LauncherUpdatePhase.Downloading or LauncherUpdatePhase.Verifying or LauncherUpdatePhase.Applying;

        /// <summary>
        /// Idle, Checking, UpToDate, CheckFailed, NotInstallable and Applying give an empty string,
        /// which HasUpdateFooter turns into a hidden footer.
        /// </summary>
        public string UpdateFooterText => UpdatePhase switch
        {
            LauncherUpdatePhase.Available => "UPDATE AVAILABLE",
            LauncherUpdatePhase.Downloading => "DOWNLOADING…",
            LauncherUpdatePhase.Verifying => "VERIFYING…",
            LauncherUpdatePhase.Ready => "UPDATE READY",
            LauncherUpdatePhase.Failed => "UPDATE FAILED",
            _ => string.Empty
        };

        public bool HasUpdateFooter => UpdateFooterText.Length > 0;
        public bool IsUpdateFooterWarning => UpdatePhase == LauncherUpdatePhase.Failed;

        public string UpdateCurrentText => "Current version " + LauncherVersion;

        public string UpdateLatestText => _updateState?.Latest is { } latest ? "Latest version " + latest : string.Empty;

        /// <summary>
        /// For the Failed phase the text depends on the failure kind: the hash, signature, size and
        /// untrusted-signer failures share one message, and any other or null failure reads as a
        /// download problem.
        /// </summary>
        public string UpdateStatusText => UpdatePhase switch
        {
            LauncherUpdatePhase.Idle => "Not checked yet.",
            LauncherUpdatePhase.Checking => "Checking for updates…",
            LauncherUpdatePhase.UpToDate => "Your launcher is up to date.",
            LauncherUpdatePhase.CheckFailed => "Couldn't check for updates right now.",
            LauncherUpdatePhase.NotInstallable => "A newer launcher exists but automatic installation is not available yet.",
            LauncherUpdatePhase.Available => "A new launcher version is available.",
            LauncherUpdatePhase.Downloading => "Downloading the update…",
            LauncherUpdatePhase.Verifying => "Verifying the update…",
            LauncherUpdatePhase.Ready => "The update is verified and ready to install.",
            LauncherUpdatePhase.Applying => "Restarting to install the update…",
            LauncherUpdatePhase.Failed => _updateState?.Failure switch
            {
                UpdateFailure.Hash or UpdateFailure.Signature or
                UpdateFailure.Size or UpdateFailure.UntrustedSigner =>
                    "The downloaded update could not be verified and was discarded.",
                UpdateFailure.Unsupported => "This launcher can't update itself in this setup.",
                UpdateFailure.Handoff => "The update could not be started. Your launcher was not changed.",
                _ => "The update could not be downloaded."
            },
            _ => string.Empty
        };

        public bool ShowUpdateSection => _updates is not null;
        /// <summary>
        /// Download is allowed from Available or, as a retry, from Failed, and only while the
        /// service reports CanDownloadNow.
        /// </summary>
        public bool CanDownloadUpdate => _updates is not null
            && UpdatePhase is LauncherUpdatePhase.Available or LauncherUpdatePhase.Failed
            && _updates.CanDownloadNow;
        /// <summary>
        /// Applying needs a verified update, a service able to apply it, and a launcher that is not
        /// busy, since it ends by closing the window.
        /// </summary>
        public bool CanApplyUpdate => _updates is not null
            && _updates.CanApply
            && UpdatePhase == LauncherUpdatePhase.Ready
            && !_presentation.IsBusy;

        /// <summary>
        /// The state is stored before the coalescing check, so a notification dropped because a
        /// post is pending is still read when that post runs; several events in a row produce one
        /// RaiseUpdate.
        /// </summary>
        private void OnUpdateChanged(LauncherUpdateState state)
        {
            _updateState = state;
            if (_closed || Interlocked.Exchange(ref _updateRefreshPending, 1) == 1)
            {
                return;
            }
            _ui.Post(() =>
            {
                // Cleared before raising, so an event that arrives during RaiseUpdate queues a
                // fresh post instead of being lost.
                Volatile.Write(ref _updateRefreshPending, 0);
                if (!_closed)
                {
                    RaiseUpdate();
                }
            });
        }

        private void RaiseUpdate()
        {
            foreach (var property in UpdateProperties)
            {
                Raise(property);
            }
            _checkUpdates.RaiseCanExecuteChanged();
            _downloadUpdate.RaiseCanExecuteChanged();
            _applyUpdate.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Property names raised together by RaiseUpdate whenever the update state changes.
        /// </summary>
        private static readonly string[] UpdateProperties =
        {
            nameof(UpdateFooterText), nameof(HasUpdateFooter), nameof(IsUpdateFooterWarning),
            nameof(UpdateLatestText), "HasUpdateLatest", nameof(UpdateStatusText),
            nameof(CanDownloadUpdate), nameof(CanApplyUpdate)
        };

        /// <summary>
        /// Runs the maintenance action and then one check on the thread pool, with exceptions
        /// discarded; the result reaches the view only through the service's Changed event.
        /// </summary>
        private void StartUpdateCheck()
        {
            if (_updates is null || Interlocked.Exchange(ref _updateCheckStarted, 1) == 1)
            {
                return;
            }
            _ = Task.Run(async () =>
            {
                try
                {
                    _updateMaintenance?.Invoke();
                    await _updates.CheckAsync(_closing.Token);
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// The bool result is ignored; progress and outcome arrive through Changed, and exceptions
        /// are discarded.
        /// </summary>
        private void RunUpdate(Func<CancellationToken, Task<bool>> action)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await action(_closing.Token);
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// CanApplyUpdate is checked again at execution time because the state may have moved since
        /// the button was enabled. Only a true result from ApplyAndRestart raises CloseRequested,
        /// posted to the UI thread.
        /// </summary>
        private void ApplyUpdate()
        {
            if (_updates is null || !CanApplyUpdate)
            {
                return;
            }
            _ = Task.Run(() =>
            {
                try
                {
                    if (_updates.ApplyAndRestart())
                    {
                        OnUi(() => CloseRequested?.Invoke());
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// CanSubmitSignIn is re-raised only when Set reports a change, since it depends on the
        /// name.
        /// </summary>
        public string AccountName
        {
            get => _accountName;
            set
            {
                if (Set(ref _accountName, value))
                {
                    Raise(nameof(CanSubmitSignIn));
                }
            }
        }

        public bool RememberMe
        {
            get => _rememberMe;
            set => Set(ref _rememberMe, value);
        }

        public string? AccountMessage
        {
            get => _accountMessage;
            private set
            {
                if (Set(ref _accountMessage, value))
                {
                    Raise(nameof(HasAccountMessage));
                }
            }
        }

        public bool HasAccountMessage => !string.IsNullOrEmpty(_accountMessage);
        /// <summary>
        /// A name of only spaces keeps submission disabled even when the presenter allows sign-in.
        /// </summary>
        public bool CanSubmitSignIn => _presentation.CanSignInOrOut && !string.IsNullOrWhiteSpace(_accountName);

        /// <summary>
        /// Opening the panel reloads graphics settings; closing it, or setting the same value
        /// again, does not.
        /// </summary>
        public bool IsSettingsOpen
        {
            get => _isSettingsOpen;
            set
            {
                if (Set(ref _isSettingsOpen, value) && value)
                {
                    ReloadGraphics();
                }
            }
        }

        /// <summary>
        /// Order matters: the application is initialized and the remembered account loaded before
        /// either is read. The prefilled name is posted to the UI dispatcher because its setter
        /// raises change notifications.
        /// </summary>
        public async Task StartAsync()
        {
            _app.Initialize();
            _accounts.LoadRemembered();
            var remembered = _accounts.RememberedAccount;
            if (remembered is not null)
            {
                OnUi(() => AccountName = remembered);
            }
            // Posted for the same reason: RefreshNow raises property and command notifications.
            OnUi(RefreshNow);
            // Failures of the health acknowledgement are ignored so startup continues.
            try { _health?.Acknowledge(); } catch (Exception) { }
            StartUpdateCheck();

            // Without a valid game folder, automatic sign-in and the game check wait.
            // _startupDeferred tells SelectGameDirectory to resume them, and the folder picker is
            // requested at most once per instance.
            if (!_app.State.GameDirectoryValid)
            {
                _startupDeferred = true;
                if (!_folderPromptDone)
                {
                    _folderPromptDone = true;
                    OnUi(() => FolderPickerRequested?.Invoke());
                }
                return;
            }
            await ContinueStartupAsync();
        }

        /// <summary>
        /// The deferred flag is cleared first, so a later folder change runs a plain check instead
        /// of repeating startup. Automatic sign-in runs only for a remembered account, nothing more
        /// runs if Shutdown happened meanwhile, and without a valid folder only the server status
        /// is refreshed.
        /// </summary>
        private async Task ContinueStartupAsync()
        {
            _startupDeferred = false;
            try
            {
                if (_accounts.HasRemembered)
                {
                    ShowOutcome(await _accounts.AutoSignInAsync(_closing.Token), automatic: true);
                }
                if (_closed)
                {
                    return;
                }
                if (_app.State.GameDirectoryValid)
                {
                    await _app.CheckAsync();
                }
                else
                {
                    await _app.RefreshServerAsync();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// _closed is set first, so posts already queued skip their refresh. Cancel tolerates an
        /// already-disposed source before the application is shut down.
        /// </summary>
        public void Shutdown()
        {
            _closed = true;
            _app.StateChanged -= OnStateChanged;
            _accounts.RememberedChanged -= OnRememberedChanged;
            if (_updates is not null)
            {
                _updates.Changed -= OnUpdateChanged;
            }
            try { _closing.Cancel(); } catch (ObjectDisposedException) { }
            _app.Shutdown();
        }

        /// <summary>
        /// The account is remembered only if the user asked for it and the service allows it. On
        /// success, different-account mode ends and the view refreshes at once rather than waiting
        /// for the next state event.
        /// </summary>
        public async Task SignInAsync(string password)
        {
            AccountMessage = null;
            var outcome = await _accounts.SignInAsync(_accountName, password, _rememberMe && CanRemember);
            password = string.Empty;
            ShowOutcome(outcome, automatic: false);
            if (outcome == SignInOutcome.Success)
            {
                _useDifferentAccount = false;
                RefreshNow();
            }
        }

        /// <summary>
        /// Blank paths and paths the application rejects change nothing. Otherwise settings close,
        /// graphics reload for the new folder, and a valid folder either resumes deferred startup
        /// or runs a check in the background.
        /// </summary>
        public void SelectGameDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !_app.SelectGameDirectory(path))
            {
                return;
            }
            IsSettingsOpen = false;
            ReloadGraphics();
            if (_app.State.GameDirectoryValid)
            {
                Run(() => _startupDeferred ? ContinueStartupAsync() : _app.CheckAsync());
            }
        }

        private void ReloadGraphics()
        {
            _lastGraphicsDirectory = _app.State.GameDirectory;
            Graphics.Reload();
        }

        /// <summary>
        /// The window closes only when the elevated instance reports Started; any other result
        /// leaves this launcher running.
        /// </summary>
        private void RestartAsAdministrator()
        {
            if (_elevation?.TryRestartElevated() == ElevationResult.Started)
            {
                CloseRequested?.Invoke();
            }
        }

        /// <summary>
        /// The session is refreshed before online play; any other outcome is shown as automatic, so
        /// a rejection reads "Sign in required." and refills the remembered name.
        /// </summary>
        public async Task PlayOnlineAsync()
        {
            var session = await _accounts.EnsureFreshSessionAsync(_closing.Token);
            if (session != SignInOutcome.Success)
            {
                ShowOutcome(session, automatic: true);
                return;
            }
            await _app.PlayOnlineAsync();
        }

        /// <summary>
        /// The message is cleared through the dispatcher because this runs via Run on the thread
        /// pool.
        /// </summary>
        private async Task SignInRememberedAsync()
        {
            OnUi(() => AccountMessage = null);
            ShowOutcome(await _accounts.SignInRememberedAsync(_closing.Token), automatic: false);
        }

        /// <summary>
        /// Removes the stored account, leaves different-account mode and empties the name, then
        /// refreshes so the presenter recomputes the account mode without a remembered account.
        /// </summary>
        private void ForgetAccount()
        {
            _accounts.Forget();
            AccountMessage = null;
            _useDifferentAccount = false;
            AccountName = string.Empty;
            RefreshNow();
        }

        /// <summary>
        /// Empties the name and refreshes so the presenter, told the user wants another account,
        /// shows the sign-in form.
        /// </summary>
        private void UseDifferentAccount()
        {
            _useDifferentAccount = true;
            AccountMessage = null;
            AccountName = string.Empty;
            RefreshNow();
        }

        /// <summary>
        /// The message is chosen on the calling thread and applied on the UI thread. Success and
        /// unlisted outcomes give null, which clears any earlier message. An automatic rejection
        /// also refills the form with the stored account name, if one remains.
        /// </summary>
        private void ShowOutcome(SignInOutcome outcome, bool automatic)
        {
            string? message = outcome switch
            {
                SignInOutcome.Rejected => automatic ? "Sign in required." : "Sign-in failed. Check your account and password.",
                SignInOutcome.NothingRemembered => "Sign in required.",
                SignInOutcome.ServerUnavailable => "Server unavailable. Try again shortly.",
                SignInOutcome.OnlineUnavailable => "Online sign-in isn't available right now.",
                _ => null
            };
            OnUi(() =>
            {
                AccountMessage = message;
                if (outcome == SignInOutcome.Rejected && automatic)
                {
                    var stored = _accounts.RememberedAccount;
                    if (stored is not null)
                    {
                        AccountName = stored;
                    }
                }
            });
        }

        private void OnStateChanged(LauncherState _)
        {
            ScheduleRefresh();
        }

        private void OnRememberedChanged()
        {
            ScheduleRefresh();
        }

        /// <summary>
        /// Same coalescing as OnUpdateChanged: many state or remembered-account events before the
        /// post runs lead to one RefreshNow.
        /// </summary>
        private void ScheduleRefresh()
        {
            if (_closed || Interlocked.Exchange(ref _refreshPending, 1) == 1)
            {
                return;
            }
            _ui.Post(() =>
            {
                Volatile.Write(ref _refreshPending, 0);
                if (!_closed)
                {
                    RefreshNow();
                }
            });
        }

        /// <summary>
        /// finished is true only on a move from Repairing to None with a Ready hero; Repairing to
        /// None with a Problem hero gives no pulse. _lastOperation is updated on every call, so
        /// each repair pulses at most once.
        /// </summary>
        private void RefreshNow()
        {
            var state = _app.State;
            var p = LauncherPresenter.Present(state, CurrentAccountInput());

            bool finished = _lastOperation is OperationKind.Repairing
                && state.Operation == OperationKind.None
                && p.Hero == HeroKind.Ready;
            _lastOperation = state.Operation;
            _presentation = p;
            if (finished)
            {
                PulseCount++;
            }

            foreach (var property in AllPresentationProperties)
            {
                Raise(property);
            }
            Raise(nameof(CanSubmitSignIn));

            // Reloads graphics only while the panel is open and the game directory has changed
            // since the last load.
            if (_isSettingsOpen && _lastGraphicsDirectory != state.GameDirectory)
            {
                ReloadGraphics();
            }

            _play.RaiseCanExecuteChanged();
            _playOnline.RaiseCanExecuteChanged();
            _repair.RaiseCanExecuteChanged();
            _check.RaiseCanExecuteChanged();
            _signOut.RaiseCanExecuteChanged();
            _signInRemembered.RaiseCanExecuteChanged();
            _restartAsAdmin.RaiseCanExecuteChanged();
            // The apply command also depends on _presentation.IsBusy, so it has to be re-evaluated on every
            // presentation refresh, not only on update events.
            _applyUpdate.RaiseCanExecuteChanged();
            Raise(nameof(CanApplyUpdate));
        }

        /// <summary>
        /// Every presentation-derived property, raised on each RefreshNow after _presentation is
        /// replaced.
        /// </summary>
        private static readonly string[] AllPresentationProperties =
        {
            nameof(Presentation),
            nameof(HeroText), nameof(HeroSubText), nameof(HasHeroSubText),
            nameof(IsHeroReady), nameof(IsHeroAttention), nameof(IsHeroProblem), nameof(IsHeroBusy),
            nameof(Activity), nameof(NeedsGameFolder), nameof(ShowRepair), nameof(ShowCheck),
            nameof(ServerText), nameof(IsServerOnline), nameof(IsServerOffline), nameof(IsServerConnecting),
            nameof(IsSignedIn), nameof(IsSigningIn), nameof(IsRememberedMode), nameof(IsFormMode),
            nameof(SignedInAccount), nameof(RememberedAccount), nameof(CanRemember), nameof(HasRemembered),
            nameof(Notice), nameof(HasNotice), nameof(IsNoticeWarning),
            nameof(ShowOnlineHint),
            nameof(GameDirectory), nameof(CanChangeGameDirectory),
            nameof(ShowRestartAsAdmin)
        };

        /// <summary>
        /// Combines the service's remembered account and re-entry flag with the local
        /// different-account choice.
        /// </summary>
        private AccountUiInput CurrentAccountInput()
        {
            return new AccountUiInput(_accounts.RememberedAccount, _accounts.ReentryRequired, _useDifferentAccount);
        }

        private void OnUi(Action action) => _ui.Post(action);

        /// <summary>
        /// Runs the action on the thread pool and discards any exception, so failures show only
        /// through state the awaited code publishes.
        /// </summary>
        private void Run(Func<Task> action)
        {
            _ = Task.Run(AwaitAction);

            async Task AwaitAction()
            {
                try
                {
                    await action();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
