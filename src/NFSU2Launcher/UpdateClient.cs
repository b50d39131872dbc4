/*
 * Wraps one HttpClient bound to the update server's base address with a 10-second timeout. It
 * fetches the version metadata and the manifest, and probes or streams game files. File URLs are
 * resolved under a filesBase folder relative to that base address.
 */
using System.Net.Http.Json;

namespace NFSU2Launcher;

/// <summary>
/// Fetches version.json/manifest from the update server and downloads game files.
/// </summary>
public sealed class UpdateClient : IDisposable
{
    private readonly HttpClient _http;

    public UpdateClient(string baseUrl, HttpMessageHandler? handler = null)
    {
        // A caller-supplied handler is not disposed with the client, so the caller keeps ownership
        // of it.
        _http = handler == null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _http.BaseAddress = new Uri(baseUrl);
        _http.Timeout = TimeSpan.FromSeconds(10);
    }

    public async Task<UpdateMetadata> GetVersionMetadataAsync(string versionJsonEndpoint)
    {
        var metadata = await _http.GetFromJsonAsync<UpdateMetadata>(versionJsonEndpoint);
        return metadata ?? throw new InvalidOperationException($"{versionJsonEndpoint} returned no content.");
    }

    public Task<string> GetManifestTextAsync(string manifestPath) => _http.GetStringAsync(manifestPath);

    public async Task<long?> GetRemoteFileSizeAsync(string filesBase, string fileName)
    {
        var url = BuildFileUrl(filesBase, fileName);
        using var request = new HttpRequestMessage(HttpMethod.Head, url);
        using var response = await _http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        // ContentLength is null when the server sends no length header.
        return response.Content.Headers.ContentLength;
    }

    public Task<HttpResponseMessage> GetFileResponseAsync(string filesBase, string relativePath)
    {
        var normalized = relativePath.Replace('\\', '/');
        var url = BuildFileUrl(filesBase, normalized);
        return _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
    }

    private Uri BuildFileUrl(string filesBase, string fileName)
    {
        var baseUri = _http.BaseAddress
            ?? throw new InvalidOperationException("Update client has no base address configured.");
        // The trailing slash makes filesBase a folder. With "files", the path "a/b.bin" resolves
        // to base/files/a/b.bin, while without the slash the last segment would be replaced,
        // giving base/a/b.bin.
        var baseEnding = filesBase.EndsWith('/') ? filesBase : filesBase + "/";
        return new Uri(new Uri(baseUri, baseEnding), fileName);
    }

    public void Dispose() => _http.Dispose();
}
