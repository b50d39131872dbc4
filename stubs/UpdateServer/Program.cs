// STAND-IN: the update/file server and the launcher API in one small local web app, for trying
// the launcher where the real servers can't be had. Not the real service.
//
//   dotnet run --project stubs/UpdateServer -- <port> [data folder]
//
// It listens on 127.0.0.1:<port> and serves, from its data folder (default: ./data beside this file):
//   GET  /version.json      the metadata the launcher reads, launcherApiUrl pointing back here
//   GET  /manifest.sha256   sha256sum text computed from the files under files/
//   GET  /files/<path>      those files
//   POST /api/v1/login      {account, password} checked against accounts.json -> {token, expires_in} or 401
//   POST /api/v1/grant      Bearer token -> {nonce, account, persona_state, persona, expires_in} or 401
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var dataDirectory = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "data"));
var filesDirectory = Path.Combine(dataDirectory, "files");
var accounts = JsonSerializer.Deserialize<List<AccountEntry>>(
    File.ReadAllText(Path.Combine(dataDirectory, "accounts.json")),
    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
var sessions = new ConcurrentDictionary<string, Session>();
var tokenLifetime = TimeSpan.FromHours(1);

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

app.MapGet("/version.json", (HttpRequest request) => Results.Json(new
{
    channel = "stand-in",
    version = "1.0.0",
    manifest = "manifest.sha256",
    filesBase = "files/",
    gameHost = request.Host.Host,
    bootstrapPort = 10900,
    lobbyPort = 10901,
    controlPort = 10980,
    controlAliasPort = 10981,
    racePort = 3658,
    launcherApiUrl = $"{request.Scheme}://{request.Host}/api/",
}));

app.MapGet("/manifest.sha256", () =>
{
    var manifest = new StringBuilder();
    foreach (var file in Directory.EnumerateFiles(filesDirectory, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
    {
        using var stream = File.OpenRead(file);
        var hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        manifest.Append(hash).Append("  ").Append(Path.GetRelativePath(filesDirectory, file).Replace('\\', '/')).Append('\n');
    }
    return Results.Text(manifest.ToString());
});

app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(filesDirectory),
    RequestPath = "/files",
    ServeUnknownFileTypes = true,
});

app.MapPost("/api/v1/login", (LoginRequest login) =>
{
    var account = accounts.FirstOrDefault(a => a.Account == login.Account && a.Password == login.Password);
    if (account is null)
        return Results.Unauthorized();

    var token = RandomHex(32);
    sessions[token] = new Session(account, DateTimeOffset.UtcNow + tokenLifetime);
    return Results.Json(new { token, expires_in = (long)tokenLifetime.TotalSeconds });
});

app.MapPost("/api/v1/grant", (HttpRequest request) =>
{
    var header = request.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : string.Empty;
    if (!sessions.TryGetValue(token, out var session) || session.ExpiresAt <= DateTimeOffset.UtcNow)
    {
        sessions.TryRemove(token, out _);
        return Results.Unauthorized();
    }

    return Results.Json(new
    {
        nonce = RandomHex(24),
        account = session.Account.Account,
        persona_state = session.Account.Persona is null ? "selection_required" : "bound",
        persona = session.Account.Persona,
        expires_in = 30,
    });
});

Console.WriteLine($"Stand-in update server and launcher API on http://127.0.0.1:{port}/ (data: {dataDirectory})");
app.Run();

static string RandomHex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

record AccountEntry(string Account, string Password, string? Persona);
record LoginRequest(string Account, string Password);
record Session(AccountEntry Account, DateTimeOffset ExpiresAt);
