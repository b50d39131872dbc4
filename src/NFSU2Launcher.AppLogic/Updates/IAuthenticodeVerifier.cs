namespace NFSU2Launcher.AppLogic.Updates;

/// <summary>
/// Checks the Authenticode signature of the file at a path and returns a result.
/// </summary>
public interface IAuthenticodeVerifier
{
    AuthenticodeResult Verify(string path);
}
