namespace NFSU2Launcher.AppLogic;

/// <summary>
/// Connects credential storage to sign-in. <see cref="LauncherApplication.SignInAsync"/>
/// cannot start while anything else is running — it returns without attempting — so both
/// paths here wait for the launcher to go idle first instead of silently doing nothing.
/// </summary>
public sealed class AccountService
{
    /// <summary>
    /// A token that close to its end is signed in afresh before use rather than left to expire
    /// mid-action.
    /// </summary>
    private static readonly TimeSpan SessionExpiryMargin = TimeSpan.FromSeconds(15);

    private readonly LauncherApplication _app;
    private readonly ICredentialStore _store;
    private readonly Func<DateTimeOffset> _clock;
    private string? _rememberedAccount;
    /// <summary>
    /// Set only after a stored password is rejected. It is cleared by a successful sign-in, a
    /// reload, or a forget.
    /// </summary>
    private bool _reentryRequired;
    private bool _autoSignInAttempted;
    /// <summary>
    /// Guards the remembered account, the re-entry flag and the auto-attempt flag. Events are
    /// raised outside it, so a subscriber can read these properties without deadlocking.
    /// </summary>
    private readonly object _gate = new();

    public AccountService(
        LauncherApplication app,
        ICredentialStore store,
        Func<DateTimeOffset>? clock = null)
    {
        _app = app;
        _store = store;
        // A supplied clock lets a test move time across the expiry margin. Without one, UTC now is
        // used.
        _clock = clock ?? (static () => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Raised when the remembered account or the re-entry flag changes. The two are held as one
    /// unit, so a subscriber never sees one change without the other.
    /// </summary>
    public event Action? RememberedChanged;

    public bool CanRemember => _store.IsAvailable;

    /// <summary>
    /// The remembered account name, or <c>null</c>. Never the password.
    /// </summary>
    public string? RememberedAccount
    {
        get
        {
            lock (_gate)
            {
                return _rememberedAccount;
            }
        }
    }

    public bool HasRemembered => RememberedAccount is not null;

    /// <summary>
    /// True while the stored password is known to be bad. Cleared when a sign-in succeeds or the
    /// remembered entry is reloaded.
    /// </summary>
    public bool ReentryRequired
    {
        get
        {
            lock (_gate)
            {
                return _reentryRequired;
            }
        }
    }

    /// <summary>
    /// Ask the store whether anything is remembered and surface the account name for the
    /// sign-in window to pre-fill. Never signs in.
    /// </summary>
    public void LoadRemembered()
    {
        string? account = null;

        try
        {
            // A null credential and a thrown read both lead to the same cleared state.
            account = _store.Load()?.Account;
        }
        catch
        {
            // An unreadable entry is the same as none.
        }

        // Reloading always clears re-entry, even when the same account comes back.
        SetRemembered(account, reentry: false);
    }

    /// <summary>
    /// Sign in with what is in the form, and optionally remember it afterwards.
    ///
    /// A successful sign-in whose credential cannot be stored still counts as a sign-in: the
    /// user is in, and the box stays available for another attempt. A rejected sign-in leaves
    /// the previously remembered password untouched. Entering the right credentials is what
    /// moves the stored value, which also clears re-entry.
    /// </summary>
    public async Task<SignInOutcome> SignInAsync(string account, string password, bool remember)
    {
        // Trimmed so that an account of only spaces becomes empty and is rejected before any
        // network call.
        account = (account ?? string.Empty).Trim();

        SignInOutcome outcome = await AttemptAsync(account, password, CancellationToken.None, typed: true);
        if (outcome != SignInOutcome.Success)
        {
            return outcome;
        }

        // When remember is requested but storage is unavailable, the else branch runs. Any earlier
        // remembered entry is then deleted instead of kept.
        if (remember && CanRemember)
        {
            // A failed save leaves the previous remembered state as it was. The sign-in still
            // returns Success.
            if (_store.Save(account, password))
            {
                SetRemembered(account, reentry: false);
            }
        }
        else
        {
            ForgetCore();
        }

        return SignInOutcome.Success;
    }

    /// <summary>
    /// Sign in to the remembered account from storage.
    /// </summary>
    public Task<SignInOutcome> SignInRememberedAsync(CancellationToken cancellationToken = default) =>
        AttemptRememberedAsync(cancellationToken);

    /// <summary>
    /// The window's first-run attempt. Lazy and at most once.
    /// </summary>
    public Task<SignInOutcome> AutoSignInAsync(CancellationToken cancellationToken = default)
    {
        // The flag is set under the lock before the attempt starts. Two concurrent callers
        // therefore produce exactly one attempt, and the other gets Skipped.
        lock (_gate)
        {
            if (_autoSignInAttempted)
            {
                return Task.FromResult(SignInOutcome.Skipped);
            }

            _autoSignInAttempted = true;
        }

        return AttemptRememberedAsync(cancellationToken);
    }

    /// <summary>
    /// Make sure the live session will still be accepted, signing in fresh from storage when it
    /// is near (or past) its end.
    ///
    /// A token that expires between the last successful load and a later change would otherwise
    /// fail mid-action. Without a session, without an expiry, or with nothing remembered there is
    /// nothing to refresh.
    /// </summary>
    public async Task<SignInOutcome> EnsureFreshSessionAsync(CancellationToken cancellationToken = default)
    {
        AccountState account = _app.State.Account;
        // With a 15-second margin, a token expiring at 12:00:00 counts as fresh until 11:59:45.
        // From that moment on it is refreshed.
        if (!account.SignedIn
            || account.ExpiresAt is not { } expiresAt
            || expiresAt - SessionExpiryMargin > _clock())
        {
            // Nothing near its end, so nothing to refresh — the common path this is here to keep cheap.
            return SignInOutcome.Success;
        }

        // Without a remembered credential, signing out would leave the user with no session and
        // nothing to restore it. So the near-expiry session is kept.
        if (!HasRemembered)
        {
            return SignInOutcome.Success;
        }

        // A dead session must leave before a sign-in can start: that call returns without
        // attempting while anything is signed in.
        if (!_app.SignOut())
        {
            // Something else is in flight.
            return SignInOutcome.Success;
        }

        // Can still return Rejected or ServerUnavailable. In that case the user stays signed out,
        // because the old session was already dropped.
        return await AttemptRememberedAsync(cancellationToken);
    }

    public bool Forget()
    {
        return ForgetCore();
    }

    /// <summary>Clear the session without touching storage.</summary>
    public bool SignOut() => _app.SignOut();

    private bool ForgetCore()
    {
        // The state only changes when the store reports a deletion. If the delete fails, the name
        // stays shown.
        bool removed = _store.Delete();
        if (removed)
        {
            SetRemembered(account: null, reentry: false);
        }

        return removed;
    }

    private async Task<SignInOutcome> AttemptRememberedAsync(CancellationToken cancellationToken)
    {
        StoredCredential? credential = null;

        try
        {
            credential = _store.Load();
        }
        catch
        {
            // An unreadable entry is the same as none.
        }

        if (credential is null)
        {
            SetRemembered(account: null, reentry: false);
            return SignInOutcome.NothingRemembered;
        }

        // The stored account name is used as it is, without the trimming the form path applies.
        SignInOutcome outcome = await AttemptAsync(credential.Account, credential.Password, cancellationToken);
        credential = null; // the plaintext copy is not kept past the attempt

        // Only a rejection means the blob is wrong. A server that could not be reached says
        // nothing about the password, so it stays remembered and is tried again later.
        if (outcome == SignInOutcome.Rejected)
        {
            // Keeps the name shown so the form can pre-fill it, but flags that the password must
            // be typed again.
            SetRemembered(RememberedAccount, reentry: true);
        }
        else if (outcome == SignInOutcome.Success)
        {
            SetRemembered(RememberedAccount, reentry: false);
        }

        return outcome;
    }

    private async Task<SignInOutcome> AttemptAsync(string account, string password, CancellationToken cancellationToken, bool typed = false)
    {
        // An empty password is reported as Rejected without contacting anything. Through the
        // remembered path, that also sets re-entry.
        if (account.Length == 0 || string.IsNullOrEmpty(password))
        {
            return SignInOutcome.Rejected;
        }

        if (!await WaitForIdleAsync(cancellationToken))
        {
            return SignInOutcome.Skipped;
        }

        // Waiting may end because another sign-in finished. The existing session is then reported
        // as Success without signing in again; typed credentials were not tried, so the form gets
        // Skipped and nothing it holds is stored.
        if (_app.State.Account.SignedIn)
        {
            return typed ? SignInOutcome.Skipped : SignInOutcome.Success;
        }

        await _app.SignInAsync(account, password);

        if (_app.State.Account.SignedIn)
        {
            return SignInOutcome.Success;
        }

        // Read only after a sign-in that left no session, so it describes this attempt.
        return _app.LastSignInFailure switch
        {
            SignInFailure.InvalidCredentials => SignInOutcome.Rejected,
            SignInFailure.ServerUnavailable => SignInOutcome.ServerUnavailable,
            SignInFailure.OnlineUnavailable => SignInOutcome.OnlineUnavailable,

            // Something else was already running. Say so, so a caller does not assume the
            // sign-in happened or settled.
            _ => SignInOutcome.Skipped,
        };
    }

    private async Task<bool> WaitForIdleAsync(CancellationToken cancellationToken)
    {
        if (!_app.State.IsBusy)
        {
            return true;
        }

        // Continuations run asynchronously, so the awaiting code never resumes inside the
        // StateChanged raise.
        TaskCompletionSource idle = new(TaskCreationOptions.RunContinuationsAsynchronously);

        void OnStateChanged(LauncherState s)
        {
            // TrySetResult is already-completed safe, so a transition that lands between the
            // check above and the subscription completes the wait once, not twice.
            if (!s.IsBusy)
            {
                idle.TrySetResult();
            }
        }

        _app.StateChanged += OnStateChanged;

        try
        {
            // Rechecked after subscribing: if the launcher went idle before the handler was
            // attached, no event would ever complete the wait.
            if (!_app.State.IsBusy)
            {
                return true;
            }

            using CancellationTokenRegistration registration =
                cancellationToken.Register(() => idle.TrySetCanceled());

            await idle.Task;
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        finally
        {
            // Always unsubscribed, including on cancel, so the handler does not keep this wait
            // alive on later state changes.
            _app.StateChanged -= OnStateChanged;
        }
    }

    private void SetRemembered(string? account, bool reentry)
    {
        lock (_gate)
        {
            // No event is raised when neither value changes, so repeated reloads do not notify
            // subscribers.
            if (_rememberedAccount == account && _reentryRequired == reentry)
            {
                return;
            }

            _rememberedAccount = account;
            _reentryRequired = reentry;
        }

        // Invoked outside the lock on whatever thread called SetRemembered. That can be a
        // continuation after an await.
        RememberedChanged?.Invoke();
    }
}
