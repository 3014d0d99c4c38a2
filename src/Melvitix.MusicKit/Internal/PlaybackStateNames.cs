/*
 * Parses a playback-state name into MusicPlaybackState, ignoring surrounding whitespace and letter
 * case, so " Playing " yields Playing. Null, blank or unknown names return false with state left
 * at None. Callers must check the result, because None is also a valid parsed value.
 */
namespace Melvitix.MusicKit;

internal static class PlaybackStateNames
{
    public static bool TryParse(string? name, out MusicPlaybackState state)
    {
        state = MusicPlaybackState.None;
        if (string.IsNullOrWhiteSpace(name))
            return false;

        switch (name.Trim().ToLowerInvariant())
        {
            case "none":
                state = MusicPlaybackState.None;
                return true;
            case "loading":
                state = MusicPlaybackState.Loading;
                return true;
            case "playing":
                state = MusicPlaybackState.Playing;
                return true;
            case "paused":
                state = MusicPlaybackState.Paused;
                return true;
            case "stopped":
                state = MusicPlaybackState.Stopped;
                return true;
            case "ended":
                state = MusicPlaybackState.Ended;
                return true;
            case "seeking":
                state = MusicPlaybackState.Seeking;
                return true;
            case "waiting":
                state = MusicPlaybackState.Waiting;
                return true;
            case "stalled":
                state = MusicPlaybackState.Stalled;
                return true;
            case "completed":
                state = MusicPlaybackState.Completed;
                return true;
            default:
                return false;
        }
    }
}
