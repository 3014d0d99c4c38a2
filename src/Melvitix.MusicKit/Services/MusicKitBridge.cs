/*
 * Wraps the MusicKit host in a WebView2 page in typed async methods. Each public operation goes
 * through CallAsync, which takes an id from the pending-call table, registers a waiter with a
 * timeout, and then posts a JSON "call" message on the dispatcher thread. Answers come back
 * through OnWebMessageReceived as "result" messages and settle the matching waiter, while "event"
 * and "log" messages go out through PageEvent and Log. The records are the shapes that answer
 * values are deserialized into. Start must run before any call, or answers are never received and
 * calls only time out. Stop and every navigation fail all calls still waiting.
 */
using System.Text.Json;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace Melvitix.MusicKit
{
    internal sealed record PageStatus(
        bool MusicKitLoaded,
        string Version,
        bool Configured,
        bool IsAuthorized,
        string StorefrontId);

    internal sealed record ConfigureResult(
        string Version,
        string StorefrontId,
        bool IsAuthorized,
        bool? DeveloperTokenMatches);

    internal sealed record ApiResult(
        int? Status,
        JsonElement? Body,
        string Error,
        string Via)
    {
        /// <summary>
        /// A null Status fails the range pattern, so Status 204 with a null Error is a success and
        /// Status null is not.
        /// </summary>
        public bool IsSuccess => Error == null && Status is >= 200 and < 300;
    }

    internal sealed record SkipResult(string PlaybackState, NowPlayingPayload Item);

    internal sealed record NowPlayingPayload(
        string Id,
        string Title,
        string ArtistName,
        string CatalogId,
        string LibraryId)
    {
        public NowPlayingItem? ToModel()
        {
            // A null or empty Id means there is no current item, so the result is null rather than
            // an item with a blank id.
            return Id != null && Id.Length > 0
                ? new NowPlayingItem(Id, Title, ArtistName, CatalogId, LibraryId)
                : null;
        }
    }

    /// <summary>
    /// The .NET half of the bridge to the embedded page's
    /// <c>window.musicKitHost</c>: posts calls, settles their answers through
    /// <see cref="PendingCalls"/>, and raises the page's events and log lines.
    /// The message format is shared/bridge-wire.md.
    /// </summary>
    internal sealed class MusicKitBridge
    {
        /// <summary>
        /// Web defaults match property names case-insensitively and in camelCase, so "storefrontId"
        /// in the page's JSON fills StorefrontId.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        private readonly CoreWebView2 _core;
        private readonly Dispatcher _dispatcher;
        private readonly TimeSpan _callTimeout;
        private readonly TimeSpan _authorizeTimeout;
        /// <summary>
        /// Shared by both sides of a call: CallAsync registers waiters here, and the message and
        /// navigation handlers complete or fail them.
        /// </summary>
        private readonly PendingCalls _pending = new();

        public MusicKitBridge(CoreWebView2 core, Dispatcher dispatcher,
            TimeSpan callTimeout, TimeSpan authorizeTimeout)
        {
            _core = core;
            _dispatcher = dispatcher;
            _callTimeout = callTimeout;
            _authorizeTimeout = authorizeTimeout;
        }

        /// <summary>Raised with one diagnostic line from the page or the bridge.</summary>
        public event Action<string>? Log;

        /// <summary>Raised with an event's name and data from the page.</summary>
        public event Action<string, JsonElement?>? PageEvent;

        /// <summary>Starts listening to the page. Call on the dispatcher thread.</summary>
        public void Start()
        {
            _core.WebMessageReceived += OnWebMessageReceived;
            _core.NavigationStarting += OnNavigationStarting;
        }

        /// <summary>Stops listening and fails every call still waiting.</summary>
        public void Stop()
        {
            _core.WebMessageReceived -= OnWebMessageReceived;
            _core.NavigationStarting -= OnNavigationStarting;
            // Unsubscribing first means no answer can arrive while the waiting calls are being
            // failed.
            _pending.FailAll("The MusicKit host was stopped.");
        }

        public async Task<ConfigureResult> ConfigureAsync(
            string developerToken, string appName, string appBuild, CancellationToken ct)
        {
            var value = await CallAsync("configure",
                new { developerToken, appName, appBuild }, _callTimeout, ct).ConfigureAwait(false);
            // Properties absent from the answer take their defaults in the record, that is null or
            // false.
            return value.Deserialize<ConfigureResult>(JsonOptions)!;
        }

        public async Task<ConfigureResult> ReconfigureAsync(string developerToken, CancellationToken ct)
        {
            var value = await CallAsync("reconfigure",
                new { developerToken }, _callTimeout, ct).ConfigureAwait(false);
            return value.Deserialize<ConfigureResult>(JsonOptions)!;
        }

        /// <summary>Opens Apple's sign-in dialogue and waits for the user.</summary>
        /// <returns>Whether the user is now authorized.</returns>
        /// <exception cref="MusicKitAuthorizationException">
        /// The user cancelled or the dialogue timed out.
        /// </exception>
        public async Task<bool> AuthorizeAsync(CancellationToken ct)
        {
            try
            {
                // Uses the separate authorize timeout, because this call waits for the user rather
                // than for the page.
                var value = await CallAsync("authorize", null, _authorizeTimeout, ct).ConfigureAwait(false);
                return ReadBool(value, "isAuthorized");
            }
            catch (Exception ex) when (ex is TimeoutException or MusicKitException { Code: "PAGE_ERROR" })
            {
                throw new MusicKitAuthorizationException(
                    "Apple Music sign-in did not complete: " + ex.Message, "AUTHORIZATION_FAILED", ex);
            }
        }

        /// <returns>Whether the user is still authorized.</returns>
        public async Task<bool> UnauthorizeAsync(CancellationToken ct)
        {
            var value = await CallAsync("unauthorize", null, _callTimeout, ct).ConfigureAwait(false);
            return ReadBool(value, "isAuthorized");
        }

        public Task<ApiResult> ApiGetAsync(
            string path, IReadOnlyDictionary<string, string>? query, CancellationToken ct) =>
            ApiAsync(new { method = "GET", path, query }, ct);

        /// <summary>
        /// The body travels as a JSON string inside the message, not as an embedded object.
        /// </summary>
        public Task<ApiResult> ApiPostAsync(string path, string jsonBody, CancellationToken ct) =>
            ApiAsync(new { method = "POST", path, body = jsonBody }, ct);

        /// <returns>How many items MusicKit queued.</returns>
        public async Task<int> SetQueueAsync(IReadOnlyList<string> ids, CancellationToken ct)
        {
            var value = await CallAsync("setQueue", new { ids }, _callTimeout, ct).ConfigureAwait(false);
            // Gives 0 when "count" is missing, is not a number, or does not fit in an Int32.
            return ReadInt32(value, "count");
        }

        public Task PlayAsync(CancellationToken ct) => CallAsync("play", null, _callTimeout, ct);

        public Task PauseAsync(CancellationToken ct) => CallAsync("pause", null, _callTimeout, ct);

        public Task StopAsync(CancellationToken ct) => CallAsync("stop", null, _callTimeout, ct);

        public async Task<SkipResult> SkipToNextAsync(CancellationToken ct)
        {
            var value = await CallAsync("skipToNext", null, _callTimeout, ct).ConfigureAwait(false);
            return value.Deserialize<SkipResult>(JsonOptions)!;
        }

        public static string? ReadString(JsonElement? data, string name) =>
            Read(data, name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;

        /// <summary>
        /// For example, {"count": 3} gives 3, {"count": "3"} gives 0, and {"count": 3.5} fails
        /// TryGetInt32 and gives 0.
        /// </summary>
        public static int ReadInt32(JsonElement? data, string name) =>
            Read(data, name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt32(out var number)
                ? number
                : 0;

        /// <summary>
        /// Anything other than a literal true gives false, including a missing property or the
        /// string "true".
        /// </summary>
        public static bool ReadBool(JsonElement? data, string name) =>
            Read(data, name) is { ValueKind: JsonValueKind.True };

        public static T? ReadPayload<T>(JsonElement? data, string name) where T : class =>
            Read(data, name) is { ValueKind: JsonValueKind.Object } value
                ? value.Deserialize<T>(JsonOptions)
                : null;

        /// <summary>
        /// Gives null when data is null, is not an object, or lacks the property. A property
        /// holding JSON null comes back with ValueKind Null, which every typed reader above
        /// rejects.
        /// </summary>
        private static JsonElement? Read(JsonElement? data, string name) =>
            data is { ValueKind: JsonValueKind.Object } element && element.TryGetProperty(name, out var value)
                ? value
                : null;

        private async Task<ApiResult> ApiAsync(object data, CancellationToken ct)
        {
            var value = await CallAsync("api", data, _callTimeout, ct).ConfigureAwait(false);
            return value.Deserialize<ApiResult>(JsonOptions)!;
        }

        /// <summary>
        /// Posts one call to the page on the dispatcher thread and waits for
        /// its answer, for at most <paramref name="timeout"/>.
        /// </summary>
        private async Task<JsonElement> CallAsync(
            string name, object? data, TimeSpan timeout, CancellationToken ct)
        {
            var id = _pending.NextId();
            // The waiter is registered before the message is posted, so an answer that arrives
            // quickly still finds it.
            var answer = _pending.RegisterAsync(id, timeout, ct);
            // Serialized without JsonOptions, so the anonymous property names are sent exactly as
            // written. A missing data value is sent as an empty object rather than null.
            var json = JsonSerializer.Serialize(new { type = "call", id, name, data = data ?? new { } });
            // PostWebMessageAsJson runs on the dispatcher's thread. Awaiting the invoke lets a
            // failed post surface here before the wait for the answer.
            await _dispatcher.InvokeAsync(() => _core.PostWebMessageAsJson(json)).Task.ConfigureAwait(false);
            return await answer.ConfigureAwait(false);
        }

        private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            var json = e.WebMessageAsJson;
            // When Parse gives null, the switch sees a null Type and falls to the default branch,
            // which logs the raw JSON.
            var message = BridgeMessage.Parse(json);
            switch (message?.Type)
            {
                case "result":
                    // Complete returns false when no waiter holds this id, for example after the
                    // call timed out or was failed by Stop or a navigation.
                    if (!_pending.Complete(message))
                    {
                        Log?.Invoke($"bridge: dropped an answer to call '{message.Id}' that nobody waits for");
                    }

                    break;

                // An event message without a name does not match this case and is logged as
                // unreadable.
                case "event" when message.Name is { } name:
                    PageEvent?.Invoke(name, message.Data);
                    break;

                case "log":
                    Log?.Invoke(message.Message ?? string.Empty);
                    break;

                default:
                    Log?.Invoke("bridge: dropped an unreadable message: " + json);
                    break;
            }
        }

        private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Calls posted to the page that is being left are not expected to be answered, so they
            // fail now instead of waiting out their full timeout.
            _pending.FailAll("The MusicKit page navigated away while a call was waiting.");
        }
    }
}
