/*
 * Maps MusicKit's now-playing item back to an entry of the managed queue in three passes: an exact
 * Id match, then any cross-match among catalog, library and plain Ids, then title and artist
 * ignoring case. The earliest pass that matches wins, and within a pass the first matching queue
 * entry wins.
 */
namespace Melvitix.MusicKit;

internal static class NowPlayingResolver
{
    public static MusicSong? Resolve(IReadOnlyList<MusicSong> queue, NowPlayingItem? nowPlaying)
    {
        if (nowPlaying is null || queue.Count == 0)
            return null;

        foreach (var song in queue)
        {
            if (Same(song.Id, nowPlaying.Id))
                return song;
        }

        foreach (var song in queue)
        {
            if (Same(song.CatalogId, nowPlaying.CatalogId)
                || Same(song.LibraryId, nowPlaying.LibraryId)
                || Same(song.CatalogId, nowPlaying.Id)
                || Same(song.LibraryId, nowPlaying.Id)
                || Same(song.Id, nowPlaying.CatalogId)
                || Same(song.Id, nowPlaying.LibraryId))
            {
                return song;
            }
        }

        foreach (var song in queue)
        {
            if (!Same(song.Title, nowPlaying.Title, ignoreCase: true))
                continue;

            // A now-playing item with no artist matches on title alone.
            if (nowPlaying.ArtistName is null
                || Same(song.ArtistName, nowPlaying.ArtistName, ignoreCase: true))
            {
                return song;
            }
        }

        return null;
    }

    /// <summary>
    /// Null or empty on either side never matches, so two songs that both lack a CatalogId are not
    /// counted as the same.
    /// </summary>
    private static bool Same(string? left, string? right, bool ignoreCase = false) =>
        !string.IsNullOrEmpty(left)
        && !string.IsNullOrEmpty(right)
        && string.Equals(left, right,
            ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
