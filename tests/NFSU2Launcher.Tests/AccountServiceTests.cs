/*
 * Checks AccountService's rules for remembering, auto sign-in, forgetting and asking for the
 * password again, using the Harness app and a credential store held in memory.
 * MemoryCredentialStore keeps one credential in a settable property, so a test can preload it and
 * later inspect what was saved or deleted.
 */
using NFSU2Launcher.AppLogic;
using Xunit;

namespace NFSU2Launcher.Tests;

/// <summary>
/// This store is always available, and every save and delete succeeds, so the results below depend
/// on AccountService alone.
/// </summary>
public sealed class MemoryCredentialStore : ICredentialStore
{
    public StoredCredential? Stored { get; set; }
    public bool IsAvailable => true;
    public StoredCredential? Load() => Stored;

    public bool Save(string account, string password)
    {
        Stored = new StoredCredential(account, password);
        return true;
    }

    public bool Delete()
    {
        Stored = null;
        return true;
    }
}

public class AccountServiceTests
{
    [Fact]
    public async Task Signing_in_with_remember_stores_the_account_and_the_next_start_signs_in_once()
    {
        using var h = new Harness();
        var store = new MemoryCredentialStore();
        var accounts = new AccountService(h.App, store);

        // The account name is stored trimmed, so " racer " is kept as "racer".
        Assert.Equal(SignInOutcome.Success, await accounts.SignInAsync(" racer ", "secret", remember: true));
        Assert.Equal(("racer", "secret"), (store.Stored!.Account, store.Stored.Password));
        Assert.Equal("racer", accounts.RememberedAccount);
        Assert.True(accounts.SignOut());
        Assert.False(h.App.State.Account.SignedIn);

        // A new service over the same store acts as the next start. LoadRemembered runs before
        // AutoSignInAsync so the stored credential is known.
        var next = new AccountService(h.App, store);
        next.LoadRemembered();
        Assert.Equal(SignInOutcome.Success, await next.AutoSignInAsync());
        Assert.True(h.App.State.Account.SignedIn);
        Assert.Equal("racer", h.App.State.Account.Account);
        // After the app signs out, a second AutoSignInAsync on the same service is Skipped, so
        // auto sign-in happens only once per service.
        h.App.SignOut();
        Assert.Equal(SignInOutcome.Skipped, await next.AutoSignInAsync());
        Assert.False(h.App.State.Account.SignedIn);

        Assert.True(next.Forget());
        Assert.Null(store.Stored);
        Assert.Null(next.RememberedAccount);
        // After Forget, an explicit sign-in with the remembered credential finds nothing to use.
        Assert.Equal(SignInOutcome.NothingRemembered, await next.SignInRememberedAsync());
    }

    [Fact]
    public async Task A_stored_password_the_server_rejects_asks_for_it_again_but_an_offline_server_does_not()
    {
        using var h = new Harness();
        var store = new MemoryCredentialStore { Stored = new StoredCredential("racer", "old-secret") };
        var accounts = new AccountService(h.App, store);
        accounts.LoadRemembered();

        // A server that cannot be reached does not count against the password, so the credential
        // stays stored and no re-entry is asked for.
        h.Server.Offline = true;
        Assert.Equal(SignInOutcome.ServerUnavailable, await accounts.SignInRememberedAsync());
        Assert.False(accounts.ReentryRequired);
        Assert.NotNull(store.Stored);

        h.Server.Offline = false;
        // When the server rejects the credential, the account name stays remembered but the
        // password must be entered again. A later form sign-in with remember replaces the stored
        // password and clears that flag.
        Assert.Equal(SignInOutcome.Rejected, await accounts.SignInRememberedAsync());
        Assert.True(accounts.ReentryRequired);
        Assert.Equal("racer", accounts.RememberedAccount);
        Assert.Equal("Invalid account or password.", h.App.State.StatusText);

        Assert.Equal(SignInOutcome.Success, await accounts.SignInAsync("racer", "secret", remember: true));
        Assert.False(accounts.ReentryRequired);
        Assert.Equal("secret", store.Stored!.Password);
    }

    [Fact]
    public async Task A_form_sign_in_takes_an_unreadable_expiry_as_none_and_over_a_live_session_stores_nothing()
    {
        using var h = new Harness();
        var store = new MemoryCredentialStore();
        var accounts = new AccountService(h.App, store);

        // Here the expiry is sent as a string, so it is read as no expiry, and ExpiresAt is at or
        // before the current time.
        h.Server.ExpiresIn = "3600";
        Assert.Equal(SignInOutcome.Success, await accounts.SignInAsync("racer", "secret", remember: true));
        Assert.True(h.App.State.Account.ExpiresAt <= DateTimeOffset.UtcNow);

        // While a session is live, a further form sign-in is Skipped and the store is left
        // unchanged, whether remember is true or false.
        Assert.Equal(SignInOutcome.Skipped, await accounts.SignInAsync("racer", "typo", remember: true));
        Assert.Equal("secret", store.Stored!.Password);
        Assert.Equal(SignInOutcome.Skipped, await accounts.SignInAsync("racer", "typo", remember: false));
        Assert.NotNull(store.Stored);
    }

    [Fact]
    public async Task Without_a_credential_store_nothing_is_remembered()
    {
        using var h = new Harness();
        // NullCredentialStore reports that it cannot remember, so signing in still succeeds but
        // nothing is kept.
        var accounts = new AccountService(h.App, new NullCredentialStore());

        Assert.False(accounts.CanRemember);
        Assert.Equal(SignInOutcome.Success, await accounts.SignInAsync("racer", "secret", remember: true));
        Assert.Null(accounts.RememberedAccount);
        Assert.Equal(SignInOutcome.NothingRemembered, await accounts.AutoSignInAsync());
    }
}
