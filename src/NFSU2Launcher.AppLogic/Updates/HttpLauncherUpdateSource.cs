/*
 * Fetches update metadata and streams update payloads over HTTP from one origin, through a single
 * HttpClient shared by both methods. Automatic redirects are off unless a caller-supplied handler
 * replaces the default one. FetchMetadataAsync returns the metadata text under a short time limit
 * and a byte cap. DownloadAsync first checks that the URL lies under the origin's launcher path
 * and then enforces the expected size.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace NFSU2Launcher.AppLogic.Updates;

/// <summary>
/// Source HTTP(S) : une seule origine, pas de redirection par défaut,
/// plafonds de taille, et <c>no-cache</c> pour ne jamais servir de version périmée.
/// </summary>
public sealed class HttpLauncherUpdateSource : ILauncherUpdateSource, IDisposable
{
    private readonly HttpClient _http;
    private readonly Uri _metadataUri;
    private readonly Uri _origin;

    public HttpLauncherUpdateSource(Uri origin, HttpMessageHandler? handler = null)
    {
        _origin = origin;
        _metadataUri = new Uri(origin, "launcher/latest.json");
        _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromMinutes(10),
        };
    }

    public async Task<string> FetchMetadataAsync(CancellationToken ct)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Linked to the caller's token, so the request ends on caller cancellation or after ten
        // seconds, whichever comes first.
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        using HttpRequestMessage request = new(HttpMethod.Get, _metadataUri);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using HttpResponseMessage response = await _http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.OK)
            throw new HttpRequestException("metadata status");
        await using Stream body = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
        // Plafond strict pendant la lecture, pas après coup.
        using MemoryStream buffer = new();
        byte[] chunk = new byte[4096];
        int n;
        while ((n = await body.ReadAsync(chunk, timeout.Token).ConfigureAwait(false)) > 0)
        {
            buffer.Write(chunk, 0, n);
            // Checked after each chunk, so reading stops once the running total passes the cap,
            // holding at most one 4096-byte chunk beyond it.
            if (buffer.Length > LauncherUpdateMetadataParser.MaxMetadataBytes)
                throw new InvalidDataException("metadata too large");
        }
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    public async Task DownloadAsync(Uri url, Stream destination, long expectedSize, CancellationToken ct)
    {
        // With an origin path of /, the prefix is /launcher/, so /launcher/x.exe passes and
        // /other/x.exe throws.
        if (url.Scheme != _origin.Scheme || url.Authority != _origin.Authority
            || !url.AbsolutePath.StartsWith(_origin.AbsolutePath + "launcher/", StringComparison.Ordinal))
            throw new InvalidOperationException("download url outside the update origin");
        using HttpResponseMessage response = await _http.GetAsync(
            url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.OK)
            throw new HttpRequestException("download status");
        // Checked only when Content-Length is sent; otherwise the running total below is the only
        // bound.
        if (response.Content.Headers.ContentLength is { } length && length != expectedSize)
            throw new InvalidDataException("length differs from metadata");
        await using Stream body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        byte[] chunk = new byte[81920];
        long total = 0;
        int n;
        while ((n = await body.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
        {
            total += n;
            // The throw comes before the write, so destination never gets more than expectedSize
            // bytes.
            if (total > expectedSize)
                throw new InvalidDataException("more data than announced");
            await destination.WriteAsync(chunk.AsMemory(0, n), ct).ConfigureAwait(false);
        }
    }

    public void Dispose() => _http.Dispose();
}
