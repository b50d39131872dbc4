/*
 * Provides an exclusive update lock held through a file, and a token-named acknowledgement file
 * that one side writes and another reads back to confirm.
 */
using System.IO;

namespace NFSU2Launcher.AppLogic.Updates;

/// <summary>Verrou exclusif de mise à jour, fichier supprimé à la fermeture.</summary>
public sealed class UpdateLock : IDisposable
{
    private FileStream? _stream;

    private UpdateLock(FileStream stream) => _stream = stream;

    public static UpdateLock? TryAcquire(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // FileShare.None makes a second open of the same path fail with IOException, so
            // TryAcquire returns null until the holder disposes the lock, and DeleteOnClose then
            // removes the file.
            return new UpdateLock(new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.None, 1, FileOptions.DeleteOnClose));
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public void Dispose()
    {
        _stream?.Dispose();
        _stream = null;
    }
}

/// <summary>
/// Rapport de santé du helper : fichier atomique nommé par le jeton.
/// </summary>
public sealed class FileHealthReporter : IUpdateHealthReporter
{
    private readonly UpdatePaths _paths;
    private readonly string _token;

    public FileHealthReporter(UpdatePaths paths, string token) { _paths = paths; _token = token; }

    public void Acknowledge()
    {
        Directory.CreateDirectory(_paths.HealthDir);
        string target = _paths.AckPath(_token);
        string temp = target + ".tmp";
        File.WriteAllText(temp, _token);
        // Writing to a temporary file first means the target name appears only after the token is
        // fully written.
        File.Move(temp, target, overwrite: true);
    }

    public static bool IsAcknowledged(UpdatePaths paths, string token)
    {
        try
        {
            // Comparing the contents, not only checking that the file exists, means a file that
            // holds any other text does not count as acknowledged.
            return File.Exists(paths.AckPath(token)) && File.ReadAllText(paths.AckPath(token)) == token;
        }
        catch (IOException) { return false; }
    }
}
