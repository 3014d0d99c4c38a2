/*
 * Covers three playback rules: when TokenRotationPolicy lets the token be swapped, how
 * NowPlayingResolver matches the player's current item to a song in the queue, and how
 * PlaybackStateNames reads state names. A fixed Now is passed in, so each result depends only on
 * how far away the expiry is.
 */
using Melvitix.MusicKit;
using Xunit;

public class PlayerRulesTests
{
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    /// <summary>
    /// With a ten-minute window, an expiry five minutes away is near and one an hour away is not.
    /// </summary>
    private static readonly TokenRotationPolicy Policy = new(TimeSpan.FromMinutes(10));

    [Fact]
    public void NothingRotatesFarFromExpiry()
    {
        // Even with playback stopped, no trigger rotates an hour before expiry.
        foreach (var trigger in Enum.GetValues<RotationTrigger>())
        {
            Assert.False(Policy.ShouldRotate(trigger, MusicPlaybackState.Stopped, Now.AddHours(1), Now));
        }
    }

    [Fact]
    public void NearExpiryOnlySafeMomentsRotate()
    {
        // Near expiry, a queue change or a skip rotates even during playback. Play rotates only
        // when it is not already playing. The idle timer rotates only with nothing loaded, stopped
        // or completed, and not while paused.
        var near = Now.AddMinutes(5);
        bool Rotates(RotationTrigger trigger, MusicPlaybackState state) => Policy.ShouldRotate(trigger, state, near, Now);

        Assert.True(Rotates(RotationTrigger.SetQueue, MusicPlaybackState.Playing));
        Assert.True(Rotates(RotationTrigger.Skip, MusicPlaybackState.Playing));
        Assert.True(Rotates(RotationTrigger.Play, MusicPlaybackState.Paused));
        Assert.False(Rotates(RotationTrigger.Play, MusicPlaybackState.Playing));
        Assert.All([MusicPlaybackState.None, MusicPlaybackState.Stopped, MusicPlaybackState.Completed],
            state => Assert.True(Rotates(RotationTrigger.IdleTimer, state)));
        Assert.False(Rotates(RotationTrigger.IdleTimer, MusicPlaybackState.Paused));
    }

    [Fact]
    public void AnUnknownExpiryIsNear()
    {
        // A null expiry counts as inside the window.
        Assert.True(Policy.ShouldRotate(RotationTrigger.SetQueue, MusicPlaybackState.None, null, Now));
    }

    [Fact]
    public void TheNowPlayingItemIsMatchedToTheQueue()
    {
        var byId = new MusicSong("1", "One", "A", "X", null, "c1", null);
        var byLibrary = new MusicSong("2", "Two", "B", "X", null, null, "i.2");
        var byTitle = new MusicSong("3", "Three", "C", "X", null, null, null);
        MusicSong[] queue = [byId, byLibrary, byTitle];
        // The null-forgiving artist! passes null through, so the artist-less case can be tested.
        MusicSong? Resolve(string id, string title, string? artist, string? catalogId = null, string? libraryId = null) =>
            NowPlayingResolver.Resolve(queue, new NowPlayingItem(id, title, artist!, catalogId, libraryId));

        // One match each: the song id, the catalogue id, the item id against the library id, and
        // then the title, ignoring case, with the artist checked only when given. A different
        // artist gives no match.
        Assert.Same(byId, Resolve("1", "", null));
        Assert.Same(byId, Resolve("x", "", null, catalogId: "c1"));
        Assert.Same(byLibrary, Resolve("i.2", "", null));
        Assert.Same(byTitle, Resolve("x", "THREE", "c"));
        Assert.Same(byTitle, Resolve("x", "three", null));
        Assert.Null(Resolve("x", "three", "someone else"));
    }

    [Fact]
    public void EveryPlaybackStateNameParsesWhateverItsCaseAndSpaces()
    {
        foreach (var state in Enum.GetValues<MusicPlaybackState>())
        {
            // Each name is uppercased and padded with spaces, so parsing must trim and ignore
            // case. "buffering" is not a state.
            Assert.True(PlaybackStateNames.TryParse($" {state.ToString().ToUpperInvariant()} ", out var parsed));
            Assert.Equal(state, parsed);
        }

        Assert.False(PlaybackStateNames.TryParse("buffering", out _));
    }
}
