/*
 * Supplies the in-memory server and temporary folders the launcher tests run against. FakeServer
 * is an HttpMessageHandler handed to the program's own UpdateClient and LauncherApiClient through
 * Dependencies, so requests pass through the real clients but never leave the process. TempGame
 * copies FakeServer.Files into a fresh game folder. Harness joins the two: it writes settings
 * pointing at the fake base URL, builds a LauncherApplication, records its log and selects the
 * folder.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NFSU2Launcher.AppLogic;

namespace NFSU2Launcher.Tests;

/// <summary>
/// The update server and the launcher API in memory: version.json, a manifest hashed from
/// <see cref="Files"/>, the files (or <see cref="Served"/> where a test makes a download differ),
/// v1/login against <see cref="Accounts"/> and v1/grant for the tokens it issued.
/// </summary>
public sealed class FakeServer : HttpMessageHandler
{
    /// <summary>
    /// Only this host is answered; a request to any other host throws as though unreachable.
    /// </summary>
    public const string BaseUrl = "http://update.test/";

    /// <summary>
    /// The game's contents. The manifest is hashed from these and TempGame writes them, so a fresh
    /// folder always matches the manifest.
    /// </summary>
    public Dictionary<string, byte[]> Files { get; } = new()
    {
        ["SPEED2.exe"] = Encoding.ASCII.GetBytes("speed2 executable"),
        ["GLOBAL/GLOBALB.LZC"] = Encoding.ASCII.GetBytes("global data"),
        ["CARS/PEUGEOT/GEOMETRY.BIN"] = Encoding.ASCII.GetBytes("car geometry"),
        ["scripts/NFSUnderground2.WidescreenFix.ini"] = Encoding.ASCII.GetBytes("[MAIN]\r\nFixHUD = 1\r\n"),
    };

    /// <summary>
    /// Per-path overrides checked before Files for downloads only, letting a test serve bytes that
    /// fail the manifest hash.
    /// </summary>
    public Dictionary<string, byte[]> Served { get; } = new();
    public Dictionary<string, string> Accounts { get; } = new() { ["racer"] = "secret" };
    public bool Offline { get; set; }
    /// <summary>
    /// Sent in version.json as is, but only the path "manifest.sha256" is served, so any other name
    /// leads to a 404.
    /// </summary>
    public string? ManifestName { get; set; } = "manifest.sha256";
    public string? FilesBase { get; set; } = "files/";
    public HttpStatusCode? GrantStatus { get; set; }
    /// <summary>
    /// Typed as object so that any JSON value can be sent as expires_in.
    /// </summary>
    public object? ExpiresIn { get; set; } = 3600;
    /// <summary>
    /// Every token Login has issued; Grant accepts only these.
    /// </summary>
    public List<string> Tokens { get; } = new();

    /// <summary>The program's own dependencies, but for the server, and the launch seams a test hands in.</summary>
    public LauncherApplicationDependencies Dependencies(
        string settingsDirectory,
        OnlineLaunchCoordinator? online = null,
        Func<string, IReadOnlyList<ManifestEntry>, LocalScanResult, UpdateMetadata, LaunchMode, GameLaunchResult>? prepare = null,
        Func<string, WriteAccess>? probeWriteAccess = null)
    {
        // Starts from the program's default factory over a settings store in the given folder. It
        // swaps in this handler for both clients and replaces each launch seam only when a test
        // hands one in.
        var defaults = LauncherApplicationDependencies.CreateDefault(new JsonLauncherSettingsStore(settingsDirectory));
        return new LauncherApplicationDependencies
        {
            Settings = defaults.Settings,
            OnlineLaunch = online ?? defaults.OnlineLaunch,
            PrepareLaunch = prepare ?? defaults.PrepareLaunch,
            ProbeWriteAccess = probeWriteAccess ?? defaults.ProbeWriteAccess,
            CreateUpdateClient = url => new UpdateClient(url, this),
            CreateApiClient = url => new LauncherApiClient(url, this),
        };
    }

    /// <summary>
    /// One line per file: lowercase hex SHA-256, two spaces, the relative path and a newline.
    /// </summary>
    public string Manifest => string.Concat(Files.Select(f =>
        Convert.ToHexString(SHA256.HashData(f.Value)).ToLowerInvariant() + "  " + f.Key + "\n"));

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Setting Offline makes every request throw, as if there were no connection.
        if (Offline || request.RequestUri!.Host != new Uri(BaseUrl).Host)
            throw new HttpRequestException("No connection could be made.");

        // Routing uses the path without its leading slash, so BaseUrl plus "api/v1/login" is
        // matched as "api/v1/login".
        var path = request.RequestUri!.AbsolutePath.TrimStart('/');
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        // A files request strips the six characters of "files/" and looks in Served before Files.
        // Anything unmatched gets 404.
        return path switch
        {
            "version.json" => Json(new
            {
                channel = "test", version = "1.0.0", manifest = ManifestName, filesBase = FilesBase,
                gameHost = "game.test", bootstrapPort = 10900, lobbyPort = 10901, controlPort = 10980,
                controlAliasPort = 10981, racePort = 3658, launcherApiUrl = BaseUrl + "api/",
            }),
            "manifest.sha256" => new HttpResponseMessage { Content = new StringContent(Manifest) },
            "api/v1/login" => Login(JsonDocument.Parse(body!).RootElement),
            "api/v1/grant" => Grant(request.Headers.Authorization?.Parameter),
            _ when path.StartsWith("files/", StringComparison.Ordinal)
                   && (Served.TryGetValue(path[6..], out var bytes) || Files.TryGetValue(path[6..], out bytes))
                => new HttpResponseMessage { Content = new ByteArrayContent(bytes) },
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        };
    }

    private HttpResponseMessage Login(JsonElement body)
    {
        // An unknown account or a wrong password gets 401.
        if (!Accounts.TryGetValue(body.GetProperty("account").GetString()!, out var password)
            || password != body.GetProperty("password").GetString())
            return new HttpResponseMessage(HttpStatusCode.Unauthorized);
        // 16 random bytes as 32 hex characters, recorded so Grant can accept the token later.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        Tokens.Add(token);
        return Json(new { token, expires_in = ExpiresIn });
    }

    private HttpResponseMessage Grant(string? token)
    {
        // A set GrantStatus forces that status even for a valid token. Otherwise a missing or
        // unknown token gets 401.
        if (GrantStatus is { } status || !Tokens.Contains(token ?? string.Empty))
            return new HttpResponseMessage(GrantStatus ?? HttpStatusCode.Unauthorized);
        // Every grant names "racer", whatever token was presented, with a fresh nonce and a
        // 30-second lifetime.
        return Json(new
        {
            nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), account = "racer",
            persona_state = "bound", persona = "Racer", expires_in = 30,
        });
    }

    private static HttpResponseMessage Json(object value) =>
        new() { Content = new StringContent(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json") };
}

/// <summary>A temporary game folder holding the server's files, and a settings folder beside it.</summary>
public sealed class TempGame : IDisposable
{
    public TempGame(FakeServer server)
    {
        // Only the root is created here; the settings folder is created by Harness.
        Root = Directory.CreateTempSubdirectory("nfsu2-test-").FullName;
        Game = Path.Combine(Root, "game");
        Settings = Path.Combine(Root, "settings");
        foreach (var (path, bytes) in server.Files)
            Write(path, bytes);
    }

    public string Root { get; }
    public string Game { get; }
    public string Settings { get; }

    public string PathOf(string relative) => Path.Combine(Game, relative);

    public void Write(string relative, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathOf(relative))!);
        File.WriteAllBytes(PathOf(relative), bytes);
    }

    public void Dispose()
    {
        // An IOException during the recursive delete is ignored, so a file still held open does
        // not fail the test on cleanup.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}

/// <summary>A LauncherApplication over the fake server, its game folder selected, its log kept.</summary>
public sealed class Harness : IDisposable
{
    public Harness(
        OnlineLaunchCoordinator? online = null,
        Func<string, IReadOnlyList<ManifestEntry>, LocalScanResult, UpdateMetadata, LaunchMode, GameLaunchResult>? prepare = null,
        Func<string, WriteAccess>? probeWriteAccess = null)
    {
        // Server's property initializer has already run, so the folder is filled from its Files.
        Folder = new TempGame(Server);
        Directory.CreateDirectory(Folder.Settings);
        // The settings file is written before the application is built, so the launcher uses the
        // fake base URL.
        File.WriteAllText(Path.Combine(Folder.Settings, "settings.json"), $"{{\"UpdateServerBaseUrl\": \"{FakeServer.BaseUrl}\"}}");
        App = new LauncherApplication(Server.Dependencies(Folder.Settings, online, prepare, probeWriteAccess));
        // Appends under a lock on the list itself.
        App.LogWritten += entry => { lock (Log) Log.Add(entry.Message); };
        // The folder is selected after the log handler is attached, so messages from that
        // selection are recorded.
        App.SelectGameDirectory(Folder.Game);
    }

    public FakeServer Server { get; } = new();
    public TempGame Folder { get; }
    public LauncherApplication App { get; }
    public List<string> Log { get; } = new();

    public void Dispose()
    {
        // The application is disposed before its folders are deleted.
        App.Dispose();
        Folder.Dispose();
    }
}
