/*
 * Keeps the managed queue, mirrors MusicKit playback for callers and sends transport commands
 * through the bridge. SetQueueAsync, PlayAsync and SkipToNextAsync first ask the host to rotate
 * its token. When Play or Skip did rotate, the queue is resent from the current or next index
 * before playback resumes. The internal On methods take in state, now-playing and error updates.
 * They change the shared fields only under _sync and raise events after releasing it.
 */
namespace Melvitix.MusicKit;

/// <summary>
/// Queue and transport control. Obtain via <see cref="MusicKitHost.Player"/>.
/// </summary>
public sealed class MusicKitPlayer
{
    private readonly MusicKitHost _host;
    private readonly MusicKitBridge _bridge;

    private MusicPlaybackState _state;
    private NowPlayingItem? _nowPlaying;
    private MusicSong? _currentSong;
    /// <summary>
    /// Guards the state, now-playing, song, queue and index fields; events are raised outside it so
    /// handlers never run while it is held.
    /// </summary>
    private readonly Lock _sync = new();

    private IReadOnlyList<MusicSong> _queue = [];
    private int _currentIndex = -1;

    internal MusicKitPlayer(MusicKitHost host, MusicKitBridge bridge)
    {
        _host = host;
        _bridge = bridge;
    }

    /// <summary>Current playback state.</summary>
    public event EventHandler<MusicPlaybackState>? StateChanged;

    /// <summary>The queue entry now playing changed.</summary>
    public event EventHandler<MusicSong?>? CurrentSongChanged;

    /// <summary>A playback error occurred.</summary>
    public event EventHandler<string>? PlaybackError;

    /// <summary>The queue applied to MusicKit (tracks may have been skipped).</summary>
    public IReadOnlyList<MusicSong> Queue
    {
        get { lock (_sync) return _queue; }
    }

    /// <summary>Index of the current song in <see cref="Queue"/>.</summary>
    public int CurrentIndex
    {
        get { lock (_sync) return _currentIndex; }
    }

    /// <summary>Transport state.</summary>
    public MusicPlaybackState State
    {
        get { lock (_sync) return _state; }
    }

    /// <summary>MusicKit now-playing item, if any.</summary>
    public NowPlayingItem? NowPlaying
    {
        get { lock (_sync) return _nowPlaying; }
    }

    /// <summary>Managed song matching <see cref="NowPlaying"/>, if any.</summary>
    public MusicSong? CurrentSong
    {
        get { lock (_sync) return _currentSong; }
    }

    /// <summary>
    /// Sets the full queue and loads the first item. Tracks are queued as MusicKit
    /// catalog IDs; in-app library items without a catalog match are skipped.
    /// </summary>
    /// <returns>Number of items MusicKit accepted.</returns>
    public async Task<int> SetQueueAsync(IReadOnlyList<MusicSong> songs, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(songs);
        await _host.RotateIfNeededAsync(RotationTrigger.SetQueue, ct).ConfigureAwait(false);
        // Copies the caller's list so their later edits cannot alter Queue.
        var list = songs.ToArray();
        lock (_sync)
        {
            _queue = list;
            _currentIndex = list.Length > 0 ? 0 : -1;
        }

        // The returned count may be below list.Length when MusicKit skips tracks, but Queue keeps
        // every song, and CurrentIndex refers to that managed list.
        return await ApplyQueueAsync(list, ct).ConfigureAwait(false);
    }

    /// <summary>Begins or resumes playback.</summary>
    public async Task PlayAsync(CancellationToken ct = default)
    {
        // After a rotation, MusicKit's queue is rebuilt from the current entry, or from index 0
        // when none is set, before play.
        if (await _host.RotateIfNeededAsync(RotationTrigger.Play, ct).ConfigureAwait(false))
            await ReapplyFromAsync(Math.Max(CurrentIndex, 0), ct).ConfigureAwait(false);

        await _bridge.PlayAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Pauses playback.</summary>
    public Task PauseAsync(CancellationToken ct = default) => _bridge.PauseAsync(ct);

    /// <summary>Stops playback.</summary>
    public Task StopAsync(CancellationToken ct = default) => _bridge.StopAsync(ct);

    /// <summary>Advances to the next queue entry.</summary>
    public async Task SkipToNextAsync(CancellationToken ct = default)
    {
        if (!await _host.RotateIfNeededAsync(RotationTrigger.Skip, ct).ConfigureAwait(false))
        {
            await _bridge.SkipToNextAsync(ct).ConfigureAwait(false);
            return;
        }

        // A rotated skip is emulated by reapplying from the next index. With three songs at index
        // 2, next is 3, so playback stops instead.
        var next = CurrentIndex + 1;
        if (next >= Queue.Count)
        {
            await _bridge.StopAsync(ct).ConfigureAwait(false);
            return;
        }

        await ReapplyFromAsync(next, ct).ConfigureAwait(false);
        await _bridge.PlayAsync(ct).ConfigureAwait(false);
    }

    internal void OnStateChanged(MusicPlaybackState state)
    {
        lock (_sync)
        {
            // Repeated reports of the same state are dropped, so StateChanged fires only on a real
            // transition.
            if (_state == state)
                return;
            _state = state;
        }

        StateChanged?.Invoke(this, state);
    }

    internal void OnNowPlayingChanged(NowPlayingItem? item)
    {
        MusicSong? song;
        bool changed;
        lock (_sync)
        {
            _nowPlaying = item;
            song = NowPlayingResolver.Resolve(_queue, item);
            changed = !ReferenceEquals(song, _currentSong);
            _currentSong = song;
            if (song is not null)
            {
                // IndexOf compares by reference, so the first occurrence wins. If nothing
                // resolves, _currentIndex keeps its old value.
                var idx = IndexOf(_queue, song);
                if (idx >= 0)
                    _currentIndex = idx;
            }
        }

        if (changed)
            CurrentSongChanged?.Invoke(this, song);
    }

    internal void OnPlaybackError(string message) => PlaybackError?.Invoke(this, message);

    private async Task ReapplyFromAsync(int index, CancellationToken ct)
    {
        IReadOnlyList<MusicSong> tail;
        lock (_sync)
        {
            // An empty queue leaves both MusicKit and the index untouched. An index past the end
            // gives an empty tail, which ApplyQueueAsync turns into a stop.
            if (_queue.Count == 0)
                return;
            tail = _queue.Skip(index).ToArray();
            _currentIndex = index;
        }

        await ApplyQueueAsync(tail, ct).ConfigureAwait(false);
    }

    private async Task<int> ApplyQueueAsync(IReadOnlyList<MusicSong> songs, CancellationToken ct)
    {
        if (songs.Count == 0)
        {
            await _bridge.StopAsync(ct).ConfigureAwait(false);
            return 0;
        }

        // Each song is queued by LibraryId when present, otherwise by CatalogId, otherwise by Id.
        var ids = songs.Select(song => song.LibraryId ?? song.CatalogId ?? song.Id).ToArray();
        var count = await _bridge.SetQueueAsync(ids, ct).ConfigureAwait(false);
        // Zero accepted items throws with code EMPTY_QUEUE; only an empty input returns 0, after
        // stopping.
        if (count == 0)
        {
            throw new MusicKitException(
                "Apple Music would not queue any of those tracks. They may not be available in this storefront.",
                "EMPTY_QUEUE");
        }

        return count;
    }

    private static int IndexOf(IReadOnlyList<MusicSong> queue, MusicSong song)
    {
        for (var i = 0; i < queue.Count; i++)
        {
            if (ReferenceEquals(queue[i], song))
                return i;
        }

        return -1;
    }
}
