using System.Globalization;
using System.Text.Json;
using System.Windows.Threading;

namespace Melvitix.MusicKit;

/// <summary>
/// The single entry point: configure once, then hand out <see cref="Player"/>
/// and the library methods.
/// </summary>
/// <remarks>
/// Create it on a WPF <b>dispatcher thread</b> — it marshals everything that
/// touches the WebView2 control onto that dispatcher itself, so it is safe to
/// await from anywhere afterwards.
/// </remarks>
public sealed class MusicKitHost : IAsyncDisposable
{
    /// <summary>
    /// How often the host looks at the clock to decide whether the
    /// developer token needs rotating.
    /// </summary>
    private static readonly TimeSpan RotationTick = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The page size requested when listing library playlists and their
    /// tracks.
    /// </summary>
    private const int PageSize = 100;

    /// <summary>
    /// The most pages of a list that will be followed before giving up.
    /// </summary>
    private const int MaxPages = 100;

    /// <summary>
    /// The number of diagnostic lines buffered before anyone is
    /// subscribed.
    /// </summary>
    private const int MaxBufferedLines = 50;

    private readonly MusicKitOptions _options;
    private readonly Dispatcher _dispatcher;
    private readonly HiddenWebView _webView;
    private readonly MusicKitBridge _bridge;
    private readonly TokenRotationPolicy _policy;
    private readonly DispatcherTimer _rotationTimer;

    private readonly List<string> _buffered = [];
    private readonly SemaphoreSlim _rotationGate = new(1, 1);

    private MusicAuthorizationStatus _authorizationStatus;
    private bool _disposed;
    private EventHandler<string>? _diagnostic;

    private MusicKitHost(MusicKitOptions options, Dispatcher dispatcher,
        HiddenWebView webView, MusicKitBridge bridge)
    {
        _options = options;
        _dispatcher = dispatcher;
        _webView = webView;
        _bridge = bridge;
        _policy = new TokenRotationPolicy(options.RotationLeadTime);

        // The player is created once here and holds this host. Token rotation reconfigures the
        // bridge and never replaces the player.
        Player = new MusicKitPlayer(this, bridge);

        // The timer is bound to the host's dispatcher at Background priority, so ticks run on that
        // thread behind input and rendering work.
        _rotationTimer = new DispatcherTimer(
            DispatcherPriority.Background, dispatcher)
        {
            Interval = RotationTick,
        };
        _rotationTimer.Tick += OnRotationTick;
    }

    /// <summary>
    /// Raised with one line of diagnostic text. Lines written before anyone
    /// subscribed are buffered and handed to the first subscriber.
    /// </summary>
    public event EventHandler<string>? Diagnostic
    {
        add
        {
            string[] earlier;
            // Subscribing and draining the buffer happen under the same lock that Diagnose uses. A
            // line is therefore either buffered and replayed here, or delivered as a live event,
            // but never both.
            lock (_buffered)
            {
                _diagnostic += value;
                earlier = [.. _buffered];
                _buffered.Clear();
            }

            // The replay runs outside the lock, so a handler that itself calls Diagnose cannot
            // block on _buffered. Only the new subscriber receives the earlier lines.
            foreach (var line in earlier)
            {
                value?.Invoke(this, line);
            }
        }
        remove
        {
            lock (_buffered)
            {
                _diagnostic -= value;
            }
        }
    }

    /// <summary>
    /// Raised on the dispatcher thread when <see cref="AuthorizationStatus"/>
    /// changes.
    /// </summary>
    public event EventHandler<MusicAuthorizationStatus>? AuthorizationStatusChanged;

    /// <summary>
    /// Whether the person behind the library has signed in to Apple Music.
    /// </summary>
    public MusicAuthorizationStatus AuthorizationStatus => _authorizationStatus;

    /// <summary>
    /// The two-letter storefront code Apple Music reported for the account.
    /// <c>null</c> until configuration has run.
    /// </summary>
    public string? StorefrontId { get; private set; }

    /// <summary>
    /// Local time the developer token expires, as far as this host knows.
    /// </summary>
    public DateTimeOffset? DeveloperTokenExpiresAt { get; private set; }

    /// <summary>
    /// The player, which stays valid across token rotations.
    /// </summary>
    public MusicKitPlayer Player { get; }

    /// <summary>
    /// Creates the host on the current dispatcher thread and configures
    /// MusicKit JS with a developer token.
    /// </summary>
    /// <param name="options">How the host should be built.</param>
    /// <param name="ct">An optional cancellation token.</param>
    /// <returns>
    /// The configured host, ready for <see cref="RequestAuthorizationAsync"/>.
    /// </returns>
    /// <exception cref="InvalidOperationException">
    /// The current thread has no WPF dispatcher.
    /// </exception>
    /// <exception cref="MusicKitException">
    /// The page or MusicKit could not be loaded in time.
    /// </exception>
    public static async Task<MusicKitHost> CreateAsync(
        MusicKitOptions options, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        // FromThread returns null when no dispatcher has been created for this thread.
        var dispatcher = Dispatcher.FromThread(System.Threading.Thread.CurrentThread)
            ?? throw new InvalidOperationException(
                "MusicKitHost.CreateAsync must be called on a WPF dispatcher thread.");

        var early = new List<string>();
        // The host does not exist yet while the WebView starts up, so its log lines are collected
        // here. They are replayed into Diagnose once the host has been built.
        var webViewLog = new Action<string>(early.Add);

        var webView = await HiddenWebView.CreateAsync(
            options.UserDataFolder, options.VirtualHost,
                line => webViewLog(line))
            .ConfigureAwait(true);

        MusicKitHost? host = null;
        try
        {
            var bridge = new MusicKitBridge(
                webView.Core, dispatcher,
                options.CallTimeout, options.AuthorizeTimeout);

            host = new MusicKitHost(options, dispatcher, webView, bridge);
            // The early lines are replayed before webViewLog is switched over, so they reach the
            // buffer ahead of anything logged afterwards.
            foreach (var line in early)
            {
                host.Diagnose(line);
            }

            webViewLog = host.Diagnose;
            bridge.Log += host.Diagnose;
            bridge.PageEvent += host.OnPageEvent;
            bridge.Start();

            // A page that is not ready within CallTimeout counts as a failure, not as a reason to
            // keep waiting.
            if (!await webView.WaitForPageAsync(options.CallTimeout, ct)
                    .ConfigureAwait(true))
            {
                throw new MusicKitException(
                    "The Apple Music page did not finish loading. Check that the "
                    + "machine can reach js-cdn.music.apple.com.", "PAGE_NOT_READY");
            }

            // The first fetch passes false; RotateCoreAsync passes true.
            var token = await options.DeveloperTokenProvider
                .GetTokenAsync(false, ct).ConfigureAwait(true);

            var configured = await bridge
                .ConfigureAsync(token.Token, options.AppName, options.AppBuild, ct)
                .ConfigureAwait(true);

            host.DeveloperTokenExpiresAt = token.ExpiresAt;
            host.StorefrontId = configured.StorefrontId;
            host.SetAuthorization(configured.IsAuthorized, true);
            host.Diagnose(
                $"MusicKit {configured.Version} configured; storefront "
                + $"{configured.StorefrontId ?? "(none)"}, authorized "
                + $"{configured.IsAuthorized}, token expires "
                + $"{token.ExpiresAt.UtcDateTime:HH:mm:ss}Z");

            // The timer starts only after a token and its expiry are known, so the first tick
            // never sees a null expiry from a half-built host.
            host._rotationTimer.Start();
            return host;
        }
        catch
        {
            // If the host was built, disposing it closes the WebView. Otherwise the WebView is the
            // only thing to release.
            if (host is not null)
            {
                await host.DisposeAsync().ConfigureAwait(true);
            }
            else
            {
                webView.Close();
            }

            throw;
        }
    }

    /// <summary>
    /// Asks MusicKit to authorise the user.
    /// </summary>
    /// <param name="ct">An optional cancellation token.</param>
    /// <returns>The status after the sign-in dialogue closes.</returns>
    /// <exception cref="MusicKitAuthorizationException">
    /// The user cancelled or the dialogue timed out.
    /// </exception>
    public async Task<MusicAuthorizationStatus> RequestAuthorizationAsync(
        CancellationToken ct = default)
    {
        var authorized = await _bridge.AuthorizeAsync(ct).ConfigureAwait(false);
        SetAuthorization(authorized);
        return AuthorizationStatus;
    }

    /// <summary>
    /// Ends the current Apple Music session.
    /// </summary>
    /// <param name="ct">An optional cancellation token.</param>
    public async Task UnauthorizeAsync(CancellationToken ct = default)
    {
        var stillAuthorized = await _bridge.UnauthorizeAsync(ct).ConfigureAwait(false);
        SetAuthorization(stillAuthorized);
    }

    /// <summary>
    /// Reads the signed-in user's whole library playlist list, over
    /// <c>GET /v1/me/library/playlists</c>.
    /// </summary>
    /// <param name="ct">An optional cancellation token.</param>
    /// <returns>Every library playlist.</returns>
    public async Task<IReadOnlyList<MusicPlaylist>> GetLibraryPlaylistsAsync(
        CancellationToken ct = default)
    {
        var playlists = new List<MusicPlaylist>();

        await foreach (var page in PagesOf(
            "/v1/me/library/playlists",
            "load your library playlists", ct).ConfigureAwait(false))
        {
            playlists.AddRange(AppleJson.ReadPlaylists(page));
        }

        return playlists;
    }

    /// <summary>
    /// Reads one library playlist, over
    /// <c>GET /v1/me/library/playlists/{id}</c>.
    /// </summary>
    /// <remarks>
    /// Apple answers this with <c>404 Not Found</c> when the playlist is not
    /// in this user's library, which this method reports as <c>null</c> — it
    /// is an answer, not a failure. Any other failure is thrown.
    /// </remarks>
    /// <param name="id">The library playlist's MusicKit identifier.</param>
    /// <param name="ct">An optional cancellation token.</param>
    /// <returns>The playlist, or <c>null</c> if the library has no such one.</returns>
    public async Task<MusicPlaylist?> GetLibraryPlaylistAsync(
        string id, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);

        var result = await _bridge.ApiGetAsync(
            "/v1/me/library/playlists/" + Uri.EscapeDataString(id), null, ct)
            .ConfigureAwait(false);

        // A 404 is handled before Require, because Require would throw on it.
        if (result.Status == 404)
        {
            return null;
        }

        // The result is null if the body holds no playlist.
        return AppleJson.ReadPlaylists(Require(result, "find that playlist")).FirstOrDefault();
    }

    /// <summary>
    /// Reads every track of one library playlist, over
    /// <c>GET /v1/me/library/playlists/{id}/tracks</c>.
    /// </summary>
    /// <param name="playlistId">The library playlist's MusicKit identifier.</param>
    /// <param name="ct">An optional cancellation token.</param>
    /// <returns>The playlist's tracks, in playlist order.</returns>
    public async Task<IReadOnlyList<MusicSong>> GetLibraryPlaylistTracksAsync(
        string playlistId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(playlistId);

        var songs = new List<MusicSong>();
        // The identifier is escaped so a slash or question mark in it cannot change the request
        // path.
        var path = "/v1/me/library/playlists/" + Uri.EscapeDataString(playlistId) + "/tracks";

        await foreach (var page in PagesOf(
            path, "load that playlist's tracks", ct).ConfigureAwait(false))
        {
            songs.AddRange(AppleJson.ReadSongs(page));
        }

        return songs;
    }

    /// <summary>
    /// Searches the Apple Music catalogue for songs, over
    /// <c>GET /v1/catalog/{sf}/search</c>, with the <c>songs</c> type
    /// requested. Without a known storefront, <c>us</c> is used.
    /// </summary>
    /// <param name="term">Whether a name or a phrase.</param>
    /// <param name="limit">Songs to fetch.</param>
    /// <param name="ct">An optional cancellation token.</param>
    /// <returns>The songs found, in Apple's own order.</returns>
    public async Task<IReadOnlyList<MusicSong>> SearchCatalogSongsAsync(
        string term, int limit, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(term);
        // Only a lower bound is checked here; any upper limit is Apple's to enforce.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);

        var query = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["term"] = term,
            ["types"] = "songs",
            ["limit"] = limit.ToString(CultureInfo.InvariantCulture),
        };

        var result = await _bridge.ApiGetAsync(
            "/v1/catalog/" + (StorefrontId ?? "us") + "/search", query, ct).ConfigureAwait(false);

        return AppleJson.ReadSearchSongs(Require(result, "search the catalogue"));
    }

    /// <summary>
    /// Creates a library playlist seeded with the given catalogue songs, over
    /// <c>POST /v1/me/library/playlists</c>.
    /// </summary>
    /// <param name="name">The new playlist's name.</param>
    /// <param name="catalogSongIds">The catalogue song identifiers to put in
    /// the playlist; may be empty.</param>
    /// <param name="ct">An optional cancellation token.</param>
    /// <returns>The new playlist's MusicKit identifier.</returns>
    /// <exception cref="MusicKitException">
    /// Apple refused, or answered without saying what the identifier is.
    /// </exception>
    public async Task<string> CreateLibraryPlaylistAsync(
        string name, IReadOnlyList<string> catalogSongIds, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(catalogSongIds);

        // This serialises to attributes.name plus relationships.tracks.data, with one {id, type:
        // "songs"} per entry. An empty list sends an empty data array.
        var body = new
        {
            attributes = new { name },
            relationships = new
            {
                tracks = new
                {
                    data = catalogSongIds.Select(id => new { id, type = "songs" }).ToArray(),
                },
            },
        };

        var result = await _bridge.ApiPostAsync(
            "/v1/me/library/playlists", JsonSerializer.Serialize(body), ct)
            .ConfigureAwait(false);

        // Status may be absent, in which case "?" is logged.
        Diagnose($"create playlist: HTTP {result.Status?.ToString() ?? "?"} via "
            + (result.Via ?? "?"));

        return AppleJson.ReadPlaylists(Require(result, "create that playlist"))
            .FirstOrDefault()?.Id
            ?? throw new MusicKitException(
                "The playlist was created but Apple Music did not say what its "
                + "identifier is.",
                "NO_PLAYLIST_ID");
    }

    /// <summary>
    /// Releases the player, the timer and the page.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // The timer, the bridge and the WebView are tied to the dispatcher, so they are torn down
        // there. _disposed is set before the await, so a repeated call returns at once.
        await _dispatcher.InvokeAsync(() =>
        {
            _rotationTimer.Stop();
            _rotationTimer.Tick -= OnRotationTick;
            _bridge.PageEvent -= OnPageEvent;
            _bridge.Log -= Diagnose;
            _bridge.Stop();
            _webView.Close();
        });

        // The gate is disposed after teardown. A rotation still waiting on it then fails with
        // ObjectDisposedException, which OnRotationTick logs.
        _rotationGate.Dispose();
    }

    /// <summary>
    /// Rotates the developer token now, whatever the clock says.
    /// </summary>
    internal async Task RotateNowAsync(CancellationToken ct)
    {
        // This path skips the policy check. The gate only serialises it against other rotations.
        await _rotationGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await RotateCoreAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _rotationGate.Release();
        }
    }

    /// <summary>
    /// Rotates the token if the policy says this moment is safe and the
    /// token is close enough to expiry.
    /// </summary>
    /// <returns>Whether a rotation happened.</returns>
    internal async Task<bool> RotateIfNeededAsync(
        RotationTrigger trigger, CancellationToken ct)
    {
        // This check runs before the gate, so the common no-rotation case returns without waiting
        // on a rotation already in progress.
        if (!_policy.ShouldRotate(
            trigger, Player.State, DeveloperTokenExpiresAt, DateTimeOffset.UtcNow))
        {
            return false;
        }

        await _rotationGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Re-check under the gate: the player may have changed state
            // while this call was waiting.
            if (!_policy.ShouldRotate(
                trigger, Player.State, DeveloperTokenExpiresAt, DateTimeOffset.UtcNow))
            {
                return false;
            }

            await RotateCoreAsync(ct).ConfigureAwait(false);
            return true;
        }
        finally
        {
            _rotationGate.Release();
        }
    }

    /// <summary>
    /// Runs a script on the page, marshalling onto the dispatcher.
    /// </summary>
    internal Task<string?> EvaluateAsync(string script)
    {
        // InvokeAsync wraps the script's task in a dispatcher operation. Unwrap turns that
        // Task<Task<string?>> into a single Task<string?>.
        return _dispatcher.InvokeAsync(() => _webView.Core.ExecuteScriptAsync(script)).Task.Unwrap();
    }

    /// <summary>
    /// Writes one diagnostic line, buffering it until someone subscribes.
    /// Thread-safe.
    /// </summary>
    internal void Diagnose(string line)
    {
        EventHandler<string>? target;
        lock (_buffered)
        {
            target = _diagnostic;
            if (target is null)
            {
                // Only the first 50 lines are kept while nobody listens. Later lines are dropped
                // rather than pushing out older ones.
                if (_buffered.Count < MaxBufferedLines)
                {
                    _buffered.Add(line);
                }

                return;
            }
        }

        if (_dispatcher.CheckAccess())
        {
            target(this, line);
        }
        else
        {
            // The queued delegate reads _diagnostic when it runs, not when it was queued. A
            // handler removed in the meantime is skipped, and one added in the meantime is called.
            _ = _dispatcher.BeginInvoke(() => _diagnostic?.Invoke(this, line));
        }
    }

    private async Task RotateCoreAsync(CancellationToken ct)
    {
        var token = await _options.DeveloperTokenProvider
            .GetTokenAsync(true, ct).ConfigureAwait(false);

        var configured = await _bridge
            .ReconfigureAsync(token.Token, ct).ConfigureAwait(false);

        DeveloperTokenExpiresAt = token.ExpiresAt;
        // A reconfiguration that reports no storefront keeps the one already known, so catalogue
        // search does not fall back to us.
        StorefrontId = configured.StorefrontId ?? StorefrontId;
        SetAuthorization(configured.IsAuthorized);
        Diagnose(
            $"developer token rotated; expires {token.ExpiresAt.UtcDateTime:HH:mm:ss}Z, "
            + $"authorized {configured.IsAuthorized}, instance took the new token: "
            + $"{configured.DeveloperTokenMatches}");
    }

    /// <summary>
    /// Walks a library list from its first page to the last, handing each
    /// page's <c>data</c> array out as it arrives.
    /// </summary>
    /// <param name="path">The first page's path, relative to the Apple Music
    /// host.</param>
    /// <param name="what">What is being loaded, for the failure message — a
    /// phrase that reads on from <c>"could not "</c>.</param>
    /// <param name="ct">An optional cancellation token.</param>
    /// <returns>Each page's <c>data</c> array, in the order Apple sent them.</returns>
    /// <exception cref="MusicKitException">Apple refused, or kept asking for
    /// more pages.</exception>
    private async IAsyncEnumerable<JsonElement> PagesOf(
        string path, string what,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var query = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["limit"] = PageSize.ToString(CultureInfo.InvariantCulture),
        };

        // This walk stops after 100 pages of up to 100 items, i.e. 10,000 items. Beyond that the
        // list is abandoned with TOO_MANY_PAGES.
        for (var page = 0; page < MaxPages; page++)
        {
            var result = await _bridge.ApiGetAsync(path, query, ct).ConfigureAwait(false);
            var body = Require(result, what);

            // Each page is handed out before its next link is read. The caller has already
            // processed it by the time the following request is made.
            yield return body;

            var next = AppleJson.ReadNext(body);
            if (string.IsNullOrEmpty(next))
            {
                yield break;
            }

            (path, query) = AppleJson.SplitNext(next);
        }

        throw new MusicKitException(
            $"Apple Music kept asking for another page while trying to {what}, so the "
            + "request was abandoned.",
            "TOO_MANY_PAGES");
    }

    /// <summary>
    /// Turns an unsuccessful <see cref="ApiResult"/> into the exception the
    /// caller gets, and passes the body through on success.
    /// </summary>
    private static JsonElement Require(ApiResult answer, string what)
    {
        if (answer is { IsSuccess: true, Body: { } body })
        {
            return body;
        }

        var (message, code) = AppleJson.DescribeFailure(
            what, answer.Status, answer.Body, answer.Error);

        throw new MusicKitException(message, code);
    }

    private void SetAuthorization(bool authorized, bool initial = false)
    {
        // On the first configuration, "not authorized" means the user has not signed in yet. It
        // maps to NotDetermined rather than NotAuthorized.
        var status = authorized
            ? MusicAuthorizationStatus.Authorized
            : initial ? MusicAuthorizationStatus.NotDetermined : MusicAuthorizationStatus.NotAuthorized;

        // The event is raised only when the status actually changes.
        if (status == _authorizationStatus)
        {
            return;
        }

        _authorizationStatus = status;

        if (_dispatcher.CheckAccess())
        {
            AuthorizationStatusChanged?.Invoke(this, status);
        }
        else
        {
            _ = _dispatcher.BeginInvoke(
                () => AuthorizationStatusChanged?.Invoke(this, status));
        }
    }

    private void OnPageEvent(string name, JsonElement? data)
    {
        switch (name)
        {
            case "playbackStateDidChange":
                var raw = MusicKitBridge.ReadString(data, "state");
                // Even when the state name is not recognised, the player is still told of the
                // change, with whatever value TryParse left in state.
                if (!PlaybackStateNames.TryParse(raw, out var state))
                {
                    Diagnose($"MusicKit reported an unknown playback state '{raw}'");
                }

                Diagnose($"event playbackStateDidChange: {raw ?? "(none)"}");
                Player.OnStateChanged(state);
                break;

            case "nowPlayingItemDidChange":
                var item = MusicKitBridge.ReadPayload<NowPlayingPayload>(data, "item")
                    ?.ToModel();
                Diagnose($"event nowPlayingItemDidChange: {item?.Id ?? "(none)"} \"{item?.Title ?? "(none)"}\"");
                Player.OnNowPlayingChanged(item);
                break;

            case "queueItemsDidChange":
                Diagnose(
                    $"event queueItemsDidChange: "
                    + $"{MusicKitBridge.ReadInt32(data, "count")} item(s)");
                break;

            case "authorizationStatusDidChange":
                SetAuthorization(MusicKitBridge.ReadBool(data, "isAuthorized"));
                break;

            case "mediaPlaybackError":
                var message = MusicKitBridge.ReadString(data, "message")
                    ?? "Apple Music reported a playback error.";
                Diagnose($"playback error: {message}");
                Player.OnPlaybackError(message);
                break;

            case "error":
                Diagnose(
                    $"page error: {MusicKitBridge.ReadString(data, "message")}");
                break;

            case "musickitloaded":
                Diagnose(
                    $"MusicKit JS {MusicKitBridge.ReadString(data, "version")} loaded");
                break;
        }
    }

    /// <summary>
    /// The timer's Tick handler has to be async void. Only the three exception types in the filter
    /// are logged; any other exception propagates from this handler onto the dispatcher.
    /// </summary>
    private async void OnRotationTick(object? sender, EventArgs e)
    {
        // _disposed is checked first, so a tick already queued when disposal begins does nothing.
        if (_disposed || !_policy.ShouldRotate(
            RotationTrigger.IdleTimer, Player.State,
            DeveloperTokenExpiresAt, DateTimeOffset.UtcNow))
        {
            return;
        }

        try
        {
            await RotateNowAsync(CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex) when (
            ex is MusicKitException or TimeoutException or ObjectDisposedException)
        {
            Diagnose($"idle token rotation failed: {ex.Message}");
        }
    }
}
