/*
 * Talks to the launcher HTTP API: LoginAsync trades an account and password for a bearer token
 * with an expiry time, and RequestGrantAsync sends that token to ask for a grant for this game.
 * Both calls share one HttpClient, which has a base address and a 10 second timeout. Transport
 * errors, timeouts, non-success statuses and unparseable JSON come back as failed result records
 * instead of thrown exceptions. Any other exception still propagates to the caller.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace NFSU2Launcher;

public sealed class LauncherApiClient : IDisposable
{
    private readonly HttpClient _http;

    public LauncherApiClient(string baseUrl, HttpMessageHandler? handler = null)
    {
        // When the caller supplies a handler, disposeHandler false means Dispose leaves that
        // handler alive, so the caller keeps ownership of it and can reuse it.
        _http = handler == null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _http.BaseAddress = new Uri(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/");
        _http.Timeout = TimeSpan.FromSeconds(10);
    }

    /// <summary>
    /// On success, Token is non-empty and ExpiresAt has been computed. On failure, Token is null,
    /// ExpiresAt is default, Error holds a user-facing message and Failure gives the category.
    /// </summary>
    public sealed record LoginResult(
        bool Success,
        string? Token,
        DateTimeOffset ExpiresAt,
        string? Error,
        LoginFailureKind Failure = LoginFailureKind.None);

    public enum LoginFailureKind
    {
        None,
        /// <summary>HTTP 401 — wrong account, password, or account name.</summary>
        InvalidCredentials,
        /// <summary>Network failure, malformed response, or unexpected HTTP status.</summary>
        ServiceUnavailable
    }

    public async Task<LoginResult> LoginAsync(string account, string password, CancellationToken cancellationToken = default)
    {
        HttpResponseMessage response;
        try
        {
            using var content = JsonBody(new { account, password });
            response = await _http.PostAsync("v1/login", content, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // TaskCanceledException covers both the 10 second timeout and caller cancellation, so
            // a cancelled login is also reported as ServiceUnavailable rather than thrown.
            return new LoginResult(false, null, default, "Launcher API unavailable.", LoginFailureKind.ServiceUnavailable);
        }

        using (response)
        {
            // 401 is checked before the generic success test so that a rejected login is
            // classified as InvalidCredentials instead of ServiceUnavailable.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return new LoginResult(false, null, default, "Invalid account or password.", LoginFailureKind.InvalidCredentials);

            if (!response.IsSuccessStatusCode)
                return new LoginResult(false, null, default, $"Login failed (HTTP {(int)response.StatusCode}).", LoginFailureKind.ServiceUnavailable);

            JsonDocument document;
            try
            {
                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            }
            catch (JsonException)
            {
                return new LoginResult(false, null, default, "Login response was malformed.", LoginFailureKind.ServiceUnavailable);
            }

            using (document)
            {
                var root = document.RootElement;
                // The token must be present, a JSON string and non-empty. A response such as
                // {"token": null} or {"token": ""} is treated as malformed.
                if (!root.TryGetProperty("token", out var tokenEl) ||
                    tokenEl.ValueKind != JsonValueKind.String ||
                    string.IsNullOrEmpty(tokenEl.GetString()))
                {
                    return new LoginResult(false, null, default, "Login response was malformed.", LoginFailureKind.ServiceUnavailable);
                }

                // A missing, non-numeric or non-integral expires_in (for example 3600.5) falls
                // back to 0.
                var expiresIn = root.TryGetProperty("expires_in", out var expiresEl)
                    && expiresEl.ValueKind == JsonValueKind.Number && expiresEl.TryGetInt64(out var e)
                    ? e
                    : 0;

                // Negative values are clamped to 0, which gives an expiry of now that is treated
                // as already expired. For example, expires_in 3600 gives an ExpiresAt one hour
                // after the moment the response was parsed.
                return new LoginResult(true, tokenEl.GetString()!, DateTimeOffset.UtcNow.AddSeconds(Math.Max(0, expiresIn)), null);
            }
        }
    }

    /// <summary>
    /// Body holds a JSON value only on success. StatusCode is 0 when no HTTP response was received
    /// at all.
    /// </summary>
    public sealed record GrantResult(bool Success, JsonElement Body, int StatusCode, string? Error);

    public async Task<GrantResult> RequestGrantAsync(string token, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "v1/grant")
        {
            Content = JsonBody(new { game = "underground2" })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Grant errors are short machine codes rather than user messages, unlike LoginResult.
            return new GrantResult(false, default, 0, "api_unavailable");
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
                return new GrantResult(false, default, (int)response.StatusCode, $"api_status_{(int)response.StatusCode}");

            try
            {
                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
                // Clone is required because the document is disposed when this block exits, and
                // the cloned element stays valid after that.
                return new GrantResult(true, document.RootElement.Clone(), (int)response.StatusCode, null);
            }
            catch (JsonException)
            {
                return new GrantResult(false, default, (int)response.StatusCode, "malformed_response");
            }
        }
    }

    private static StringContent JsonBody<T>(T value) => new(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");

    /// <summary>
    /// Disposes only the HttpClient; a handler passed to the constructor is left to its owner.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
