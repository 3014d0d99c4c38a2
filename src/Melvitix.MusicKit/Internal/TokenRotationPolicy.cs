/*
 * Decides from the trigger, the playback state and the token expiry whether a token should be
 * rotated now. Play rotates only when not already playing, and the idle timer only in None,
 * Stopped or Completed.
 */
namespace Melvitix.MusicKit;

internal sealed class TokenRotationPolicy
{
    private readonly TimeSpan _leadTime;

    public TokenRotationPolicy(TimeSpan leadTime) => _leadTime = leadTime;

    public bool ShouldRotate(
        RotationTrigger trigger,
        MusicPlaybackState state,
        DateTimeOffset? expiresAt,
        DateTimeOffset now)
    {
        // A null expiry always goes on to the trigger check. With a five-minute lead time, an
        // expiry four minutes away also goes on, while one six minutes away returns false.
        if (expiresAt is { } expiry && expiry - now >= _leadTime)
            return false;

        return trigger switch
        {
            RotationTrigger.SetQueue => true,
            RotationTrigger.Skip => true,
            RotationTrigger.Play => state != MusicPlaybackState.Playing,
            RotationTrigger.IdleTimer => state is
                MusicPlaybackState.None or MusicPlaybackState.Stopped or MusicPlaybackState.Completed,
            _ => false,
        };
    }
}
