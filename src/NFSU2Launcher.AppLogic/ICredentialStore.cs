namespace NFSU2Launcher.AppLogic;

/// <summary>
/// Keeps one account and password; Load may return null, and Save and Delete return a bool.
/// </summary>
public interface ICredentialStore
{
    bool IsAvailable { get; }
    StoredCredential? Load();
    bool Save(string account, string password);
    bool Delete();
}
