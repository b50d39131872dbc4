/*
 * Reads and writes launcher settings in a settings.json file and provides a credential store that
 * never holds anything. Every load re-reads the file, and a missing, unreadable or non-object file
 * counts as empty. Both load methods return null rather than an invalid value. Saving rewrites the
 * whole object through a temporary file and keeps keys it does not set.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NFSU2Launcher.AppLogic;

public sealed class StoredCredential
{
    public StoredCredential(string account, string password)
    {
        Account = account;
        Password = password;
    }

    public string Account { get; }
    public string Password { get; }
    /// <summary>
    /// Masks the password so logging the object shows only the account.
    /// </summary>
    public override string ToString() => $"StoredCredential({Account}, ********)";
}

/// <summary>
/// Reports itself unavailable: Load finds nothing and Save fails, while Delete reports success
/// because nothing is ever stored.
/// </summary>
public sealed class NullCredentialStore : ICredentialStore
{
    public bool IsAvailable => false;
    public StoredCredential? Load() => null;
    public bool Save(string account, string password) => false;
    public bool Delete() => true;
}

public sealed class JsonLauncherSettingsStore : ILauncherSettingsStore
{
    private const string TempFileName = "settings.json.tmp";
    private const string GameDirectoryKey = "GameDirectory";
    private const string UpdateServerBaseUrlKey = "UpdateServerBaseUrl";

    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _settingsDirectory;

    public JsonLauncherSettingsStore(string? settingsDirectory = null)
    {
        // With no directory given, settings live in an NFSU2Launcher folder under the user's local
        // application data.
        _settingsDirectory = settingsDirectory
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NFSU2Launcher");
    }

    public string SettingsFilePath => Path.Combine(_settingsDirectory, "settings.json");

    public string? LoadGameDirectory()
    {
        string? gameDirectory = ReadString(LoadObject(), GameDirectoryKey);
        try
        {
            // Returns a directory only while it still exists on disk, so a stored path to a
            // removed folder loads as null.
            return string.IsNullOrWhiteSpace(gameDirectory) || !Directory.Exists(gameDirectory)
                ? null
                : gameDirectory;
        }
        catch
        {
            return null;
        }
    }

    public string? LoadUpdateServerOverride()
    {
        string? value = ReadString(LoadObject(), UpdateServerBaseUrlKey)?.Trim();
        if (string.IsNullOrEmpty(value)
            || !Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return null;
        }

        // A value that passes is made to end in one slash, so ".../api" becomes ".../api/" and
        // ".../api/" stays unchanged.
        return value.EndsWith('/') ? value : value + '/';
    }

    public (bool Success, string? Error) TrySaveGameDirectory(string gameDirectory)
    {
        string tempPath = Path.Combine(_settingsDirectory, TempFileName);
        try
        {
            Directory.CreateDirectory(_settingsDirectory);
            // Loading first keeps other keys such as UpdateServerBaseUrl, but an unreadable or
            // non-object file is replaced by a new object.
            JsonObject root = LoadObject() ?? new JsonObject();
            root[GameDirectoryKey] = gameDirectory;
            // Writing to a temporary file and then moving it over the target means a failed write
            // leaves the old settings.json in place.
            File.WriteAllText(tempPath, root.ToJsonString(WriteOptions));
            File.Move(tempPath, SettingsFilePath, overwrite: true);
            return (true, null);
        }
        catch (Exception ex)
        {
            // The failure is reported as a message instead of thrown, after removing any leftover
            // temporary file.
            TryDeleteFile(tempPath);
            return (false, ex.Message);
        }
    }

    private JsonObject? LoadObject()
    {
        try
        {
            string path = SettingsFilePath;
            // Valid JSON that is not an object, such as an array, becomes null through the as
            // cast.
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null;
        }
        catch
        {
            return null;
        }
    }

    private static string? ReadString(JsonObject? root, string key)
    {
        // Only string-kind values are read, so a number or nested object under the key gives null.
        return root is not null
                && root.TryGetPropertyValue(key, out JsonNode? node)
                && node is JsonValue value
                && value.GetValueKind() == JsonValueKind.String
            ? value.GetValue<string>()
            : null;
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best effort only.
        }
    }
}
