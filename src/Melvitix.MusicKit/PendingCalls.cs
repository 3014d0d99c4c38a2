using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;

namespace Melvitix.MusicKit;

/// <summary>
/// Matches bridge responses back to the request that caused them, by id.
///
/// Lives on its own — deliberately without a <see cref="MusicKitBridge"/> in sight
/// — so the correlation, timeout, and teardown behaviour is unit-testable
/// without a WebView2 runtime. Everything here works on an already parsed
/// <see cref="BridgeMessage"/>.
/// </summary>
internal sealed class PendingCalls
{
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _calls = new();
    private int _next;

    /// <summary>How many calls are still waiting.</summary>
    public int Count => _calls.Count;

    /// <summary>
    /// The next correlation id: a sequential number rather than a GUID.
    /// </summary>
    public string NextId() =>
        Interlocked.Increment(ref _next).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Registers interest in <paramref name="id"/> and returns a task that
    /// completes when <see cref="Complete"/> hears back, the page goes away
    /// (<see cref="FailAll"/>), or <paramref name="timeout"/> elapses.
    ///
    /// The timeout backstop is the SDK's, not the caller's: a hung bridge call
    /// must be impossible rather than merely discouraged.
    /// </summary>
    public Task<JsonElement> RegisterAsync(string id, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // RunContinuationsAsynchronously stops Complete, running on the message thread, from
        // running the awaiting caller's continuation inline.
        TaskCompletionSource<JsonElement> completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_calls.TryAdd(id, completion))
        {
            // Fail loudly rather than guessing which of the two callers was meant.
            throw new InvalidOperationException($"Duplicate bridge call id '{id}'.");
        }

        return AwaitAsync(id, completion, timeout, cancellationToken);
    }

    /// <summary>
    /// Settles the call a response names. Returns false for a response nobody
    /// is waiting on — timed out, cancelled, or failed by a navigation — which
    /// the client simply drops.
    /// </summary>
    public bool Complete(BridgeMessage message)
    {
        if (message.Id is not string id || !_calls.TryRemove(id, out TaskCompletionSource<JsonElement>? completion))
        {
            return false;
        }

        if (message.Ok)
        {
            // A success without `value` completes with a default JsonElement (ValueKind
            // Undefined), not an exception.
            completion.TrySetResult(message.Value ?? default);
        }
        else
        {
            completion.TrySetException(new MusicKitException(
                message.Error ?? "The MusicKit page reported an unspecified error.", "PAGE_ERROR"));
        }

        return true;
    }

    /// <summary>Fails every outstanding call, e.g. because the page navigated away.</summary>
    public void FailAll(string reason)
    {
        // TryRemove means a race with Complete or a timeout settles each call only once.
        foreach (string id in _calls.Keys)
        {
            if (_calls.TryRemove(id, out TaskCompletionSource<JsonElement>? completion))
            {
                completion.TrySetException(new MusicKitException(reason, "PAGE_GONE"));
            }
        }
    }

    private async Task<JsonElement> AwaitAsync(
        string id, TaskCompletionSource<JsonElement> completion, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using CancellationTokenSource delayCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            // The delay is linked to the caller's token, so cancelling ends the wait at once
            // rather than at the timeout.
            Task winner = await Task.WhenAny(completion.Task, Task.Delay(timeout, delayCancellation.Token))
                .ConfigureAwait(false);
            if (!ReferenceEquals(winner, completion.Task))
            {
                // Either the caller cancelled or the backstop fired. Say which,
                // because the two need different remedies.
                cancellationToken.ThrowIfCancellationRequested();
                throw new TimeoutException($"The MusicKit page did not answer call '{id}' within {timeout.TotalSeconds:0} s.");
            }

            // Stop the timer from lingering as an unobserved task.
            await delayCancellation.CancelAsync().ConfigureAwait(false);
            // When the response won, this rethrows a page error or a FailAll failure as it was
            // set.
            return await completion.Task.ConfigureAwait(false);
        }
        finally
        {
            // Whatever happened — success, timeout, cancellation — a call is
            // never left registered. A no-op after a successful Complete,
            // which is the normal path.
            _calls.TryRemove(id, out _);
        }
    }
}
