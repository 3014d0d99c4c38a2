namespace Melvitix.MusicKit;

/// <summary>
/// Apple Music playback state (matches <c>MusicKit.PlaybackStates</c>).
/// </summary>
public enum MusicPlaybackState
{
    /// <summary>No queue or player state yet.</summary>
    None = 0,

    /// <summary>Preparing playback.</summary>
    Loading = 1,

    /// <summary>Playing.</summary>
    Playing = 2,

    /// <summary>Paused.</summary>
    Paused = 3,

    /// <summary>Stopped; queue retained.</summary>
    Stopped = 4,

    /// <summary>Current item finished.</summary>
    Ended = 5,

    /// <summary>Seeking within a track.</summary>
    Seeking = 6,

    /// <summary>Waiting on network or buffer.</summary>
    Waiting = 7,

    /// <summary>Stalled; MusicKit may recover.</summary>
    Stalled = 8,

    /// <summary>Queue finished.</summary>
    Completed = 9,
}
