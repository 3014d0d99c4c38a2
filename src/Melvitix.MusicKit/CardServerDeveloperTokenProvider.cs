using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Melvitix.MusicKit;

/// <summary>
/// The production <see cref="IDeveloperTokenProvider"/>: it asks a Card
/// Server to mint the app's Apple Music developer token, and caches it until
/// shortly before it expires.
/// </summary>
public sealed class CardServerDeveloperTokenProvider : IDeveloperTokenProvider
{
    /// <summary>
    /// The error code a Card Server reports when it has no Apple key configured.
    /// </summary>
    public const string ShazamNotConfiguredCode = "SHAZAM_NOT_CONFIGURED";

    /// <summary>
    /// How many times a 429 is retried before the failure is surfaced.
    /// </summary>
    internal const int MaxRetries = 3;

    private const string TokenPath = "/api/v1/shazam/token";

    /// <summary>
    /// The default pause before a 429 is retried. Overridable per instance,
    /// which keeps the tests honest about the retry's <i>shape</i> without
    /// making them wait on the default ~½–1 s of jittered backoff.
    /// </summary>
    internal static readonly TimeSpan DefaultRetryBaseDelay =
        TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Re-mint a little before expiry so a token never goes stale between
    /// hand-out and use. One minute is comfortably beyond clock skew.
    /// </summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromSeconds(60);

    /// <summary>
    /// What we assume when the server omits or mangles the expiry.
    /// Short, so the failure mode is "re-mint more often", never "use a dead
    /// token".
    /// </summary>
    private static readonly TimeSpan UnknownExpiry = TimeSpan.FromMinutes(5);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly HttpClient _http;
    private readonly Func<string?> _baseUrl;

    /// <summary>
    /// Serialises mints, so concurrent callers that find an expired token share one fetch: later
    /// waiters find the fresh cache.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly TimeSpan _retryBaseDelay;
    private DeveloperToken? _cached;

    /// <param name="http">
    /// The shared <see cref="HttpClient"/>. Injected rather than created, so
    /// every request this library makes shares one connection pool.
    /// </param>
    /// <param name="baseUrl">
    /// The Card Server's base URL as the operator typed it; may be
    /// <see langword="null"/> or empty while the operator hasn't configured one,
    /// which fails <i>here</i> — at first token use — rather than at startup, so
    /// the rest of the app is still up and the message is about the right thing.
    /// </param>
    /// <param name="retryBaseDelay">Overrides <see cref="DefaultRetryBaseDelay"/>; tests only.</param>
    public CardServerDeveloperTokenProvider(
        HttpClient http,
        Func<string?> baseUrl,
        TimeSpan? retryBaseDelay = null)
    {
        _http = http;
        _baseUrl = baseUrl;
        _retryBaseDelay = retryBaseDelay ?? DefaultRetryBaseDelay;
    }

    /// <inheritdoc />
    public async Task<DeveloperToken> GetTokenAsync(
        bool forceRefresh = false,
        CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A token expiring at 12:00:00 is served until 11:59:00 and re-minted from then on.
            // forceRefresh skips the cache but still waits on the gate.
            if (!forceRefresh && _cached is { } cached &&
                DateTimeOffset.UtcNow < cached.ExpiresAt - RefreshMargin)
            {
                return cached;
            }

            // If the fetch throws, `_cached` keeps its previous value and the gate is still
            // released.
            var (token, expiresAt) = await FetchAsync(ct).ConfigureAwait(false);
            _cached = new DeveloperToken(token, ExpiryOf(expiresAt));
            return _cached;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public void Invalidate()
    {
        // Not taken under the gate. The next GetTokenAsync after this re-mints.
        _cached = null;
    }

    /// <summary>
    /// The pause before retry <paramref name="attempt"/> (0-based): the base
    /// doubled per attempt, plus up to 100% of itself in jitter. Internal only
    /// so the test can pin the curve.
    /// </summary>
    internal static TimeSpan BackoffFor(int attempt, TimeSpan baseDelay)
    {
        // With a 500 ms base, attempt 0 waits 500–1000 ms, attempt 1 waits 1–2 s and attempt 2
        // waits 2–4 s. NextInt64 excludes `scaled`, so the upper bound is never reached.
        var scaled = baseDelay.Ticks << attempt;
        return TimeSpan.FromTicks(scaled + Random.Shared.NextInt64(scaled));
    }

    /// <summary>
    /// The mint URL: <paramref name="baseUrl"/> with the path appended. Kept
    /// <see langword="internal"/> so the test can pin the one detail that
    /// matters — that an operator who pastes a URL with a trailing slash still
    /// gets a correct path.
    /// </summary>
    internal static Uri TokenUri(string? baseUrl)
    {
        var trimmed = baseUrl?.Trim();
        // Whitespace around the pasted address is ignored. Only http and https are accepted, so
        // "cards.example.com" without a scheme is refused.
        if (string.IsNullOrEmpty(trimmed) ||
            !Uri.TryCreate(trimmed, UriKind.Absolute, out var baseUri) ||
            (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps))
        {
            // "Not configured yet" and "configured but not a URL" are the same
            // user-facing problem — point at the setting — so they share a code.
            throw new MusicKitException(
                "The server address isn't a valid URL. Include the scheme, " +
                "e.g. https://cards.example.com.",
                "TOKEN_PROVIDER_FAILED");
        }

        // UriBuilder, not Uri.TryCreate(baseUri, TokenPath): the latter treats a
        // leading slash as "replace the whole path", which would silently
        // discard any subdirectory the operator mounted the Card Server under.
        return new UriBuilder(baseUri)
        {
            Path = baseUri.AbsolutePath.TrimEnd('/') + TokenPath,
            Query = string.Empty,
            Fragment = string.Empty,
        }.Uri;
    }

    /// <summary>
    /// The expiry to schedule the next mint against. A value that cannot be
    /// parsed falls back to a short window rather than pulling re-mints
    /// forward onto every call.
    /// </summary>
    internal static DateTimeOffset ExpiryOf(string expiresAt) =>
        DateTimeOffset.TryParse(
            expiresAt,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var parsed)
            ? parsed
            : DateTimeOffset.UtcNow + UnknownExpiry;

    private async Task<(string Token, string ExpiresAt)> FetchAsync(CancellationToken ct)
    {
        // `attempt` counts retries only, so at most MaxRetries + 1 = 4 requests are made.
        var attempt = 0;
        while (true)
        {
            var (status, body) = await PerformAsync(ct).ConfigureAwait(false);

            if (status == (int)HttpStatusCode.OK)
            {
                return Decode(body);
            }

            // Only 429 is retried. Any other status, and a 429 after the last retry, throws at
            // once.
            if (status == (int)HttpStatusCode.TooManyRequests && attempt < MaxRetries)
            {
                // 429 ("try again") is retried with jittered backoff. Bounded,
                // so a persistently busy Card Server surfaces promptly.
                await Task.Delay(BackoffFor(attempt, _retryBaseDelay), ct).ConfigureAwait(false);
                attempt++;
                continue;
            }

            throw Failure(status, body);
        }
    }

    private async Task<(int Status, string Body)> PerformAsync(CancellationToken ct)
    {
        // The base URL is read again on every attempt, so an invalid setting throws before any
        // request is sent.
        var uri = TokenUri(_baseUrl.Invoke());

        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            // An empty JSON body rather than none, because some intermediaries
            // reject a POST advertising no content type.
            Content = new StringContent(string.Empty, Encoding.UTF8, "application/json"),
        };

        try
        {
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            // The body is read for every status, so Failure can inspect the error envelope.
            return ((int)response.StatusCode, await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        }
        catch (Exception ex)
            when (ex is HttpRequestException or IOException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            // The filter excludes all three exception types once the caller's token is cancelled,
            // so cancellation propagates unwrapped. Otherwise a TaskCanceledException here is the
            // HttpClient timeout.
            throw new MusicKitException(
                $"Couldn't reach {uri.Host}: {ex.Message}",
                "TOKEN_PROVIDER_FAILED",
                ex);
        }
    }

    private static (string Token, string ExpiresAt) Decode(string body)
    {
        TokenResponse? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<TokenResponse>(body, JsonOptions);
        }
        catch (JsonException ex)
        {
            // Not retryable: the server answered, but not in the agreed shape —
            // most likely a different Card Server version.
            throw new MusicKitException(
                "The server's token response couldn't be read. It may be running a different version.",
                "TOKEN_PROVIDER_FAILED",
                ex);
        }

        // `parsed` is null when the body is the JSON literal null.
        var token = parsed?.Token;
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new MusicKitException(
                "The server returned an empty developer token.",
                "TOKEN_PROVIDER_FAILED");
        }

        // A missing or unparseable ExpiresAt falls back to five minutes in ExpiryOf.
        return (token, parsed!.ExpiresAt);
    }

    /// <summary>
    /// Turns a non-200 answer into an exception. The status is checked before
    /// the body is even looked at, so a busy server surfaces the honest
    /// "busy" error rather than a misleading one.
    /// </summary>
    private static MusicKitException Failure(int status, string body)
    {
        // Reached for 429 only once the retries are exhausted.
        if (status == (int)HttpStatusCode.TooManyRequests)
        {
            return new MusicKitException(
                "The server is busy right now. Try again in a few seconds.",
                "429");
        }

        ErrorEnvelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<ErrorEnvelope>(body, JsonOptions);
        }
        catch (JsonException)
        {
            // Not our server, or an intermediary's page.
            envelope = null;
        }

        // A body that parsed to null, or an envelope without an `error` object, gets the generic
        // message keyed by the HTTP status.
        var detail = envelope?.Error;
        if (detail is null)
        {
            return new MusicKitException(
                $"The server returned an unexpected response to the token request (HTTP {status}).",
                status.ToString(CultureInfo.InvariantCulture));
        }

        if (detail.Code == ShazamNotConfiguredCode)
        {
            return new MusicKitException(
                $"This Card Server has no Apple key configured ({ShazamNotConfiguredCode}), " +
                "so it cannot mint developer tokens.",
                ShazamNotConfiguredCode);
        }

        // The server's code is preferred, then the HTTP status.
        return new MusicKitException(
            string.IsNullOrWhiteSpace(detail.Message)
                ? $"The server returned an unexpected response to the token request (HTTP {status})."
                : detail.Message,
            detail.Code ?? status.ToString(CultureInfo.InvariantCulture));
    }

    private sealed record TokenResponse
    {
        public string Token { get; init; } = string.Empty;

        public string ExpiresAt { get; init; } = string.Empty;
    }

    private sealed record ErrorEnvelope
    {
        public ErrorDetail? Error { get; init; }
    }

    private sealed record ErrorDetail
    {
        public string? Code { get; init; }

        public string? Message { get; init; }
    }
}
