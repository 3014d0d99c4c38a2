using System.Globalization;
using System.Text.Json;

namespace Melvitix.MusicKit;

/// <summary>
/// Pure parsing of the Apple Music v1 JSON into the SDK's record types.
///
/// Everything here works on a <see cref="JsonElement"/> and never does IO,
/// reflection, or reasoning about the network — that keeps it trivially unit
/// testable. The shapes follow Apple's documented JSON:API bodies.
/// </summary>
internal static class AppleJson
{
    /// <summary>
    /// Resources without an id are dropped rather than failing the whole page, and a body with no
    /// `data` array gives an empty list.
    /// </summary>
    public static IReadOnlyList<MusicPlaylist> ReadPlaylists(JsonElement body)
    {
        List<MusicPlaylist> playlists = [];
        foreach (JsonElement item in Items(body))
        {
            MusicPlaylist? playlist = ReadPlaylist(item);
            if (playlist is not null)
            {
                playlists.Add(playlist);
            }
        }

        return playlists;
    }

    /// <summary>
    /// A playlist resource: <c>attributes.name</c>, optional
    /// <c>attributes.trackCount</c> (absent unless asked for), and membership
    /// markers. A playlist counts as a library playlist when its type starts
    /// with <c>library-</c> or its <c>attributes.playParams.isLibrary</c> is true.
    /// </summary>
    public static MusicPlaylist? ReadPlaylist(JsonElement item)
    {
        string? id = String(item, "id");
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        JsonElement? attributes = Property(item, "attributes");
        // `playParams` is only looked up when `attributes` exists. If either is missing,
        // `isLibrary` rests on the type prefix alone.
        JsonElement? playParams = attributes is { } attrs ? Property(attrs, "playParams") : null;
        // Either signal alone is enough. The prefix check is ordinal, so a type of
        // "Library-playlists" does not count.
        bool isLibrary = (String(item, "type")?.StartsWith("library-", StringComparison.Ordinal) ?? false)
            || (playParams is { } p && Bool(p, "isLibrary"));

        return new MusicPlaylist(
            Id: id,
            Name: attributes is { } a ? String(a, "name") ?? string.Empty : string.Empty,
            TrackCount: attributes is { } b ? Int(b, "trackCount") : null,
            IsLibrary: isLibrary);
    }

    public static IReadOnlyList<MusicSong> ReadSongs(JsonElement body)
    {
        List<MusicSong> songs = [];
        foreach (JsonElement item in Items(body))
        {
            MusicSong? song = ReadSong(item);
            if (song is not null)
            {
                songs.Add(song);
            }
        }

        return songs;
    }

    /// <summary>
    /// The <c>results.songs</c> envelope of <c>GET /v1/catalog/{storefront}/
    /// search?types=songs</c>. Absent when the search matched nothing in the
    /// category, which is a normal outcome rather than a failure.
    /// </summary>
    public static IReadOnlyList<MusicSong> ReadSearchSongs(JsonElement body)
    {
        return Property(body, "results") is { } results && Property(results, "songs") is { } songs
            ? ReadSongs(songs)
            : [];
    }

    /// <summary>
    /// A catalog or library song resource. Reads <c>name</c>, falling back to
    /// <c>title</c>, plus <c>artistName</c>, <c>albumName</c> and
    /// <c>durationInMillis</c>.
    /// </summary>
    public static MusicSong? ReadSong(JsonElement item)
    {
        string? id = String(item, "id");
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        // Falls back to the item itself when `attributes` is absent, so a flat resource with
        // `name` and `artistName` at the top level still reads.
        JsonElement attributes = Property(item, "attributes") ?? item;
        (string? catalogId, string? libraryId) = ReadIdentifiers(Property(attributes, "playParams"));

        // TryGetInt32 rejects fractions and anything beyond Int32, and those give a null duration
        // rather than a truncated one. For example, 215000 gives 3 min 35 s.
        TimeSpan? duration = Int(attributes, "durationInMillis") is { } ms
            ? TimeSpan.FromMilliseconds(ms)
            : null;

        return new MusicSong(
            Id: id,
            Title: String(attributes, "name") ?? String(attributes, "title") ?? string.Empty,
            ArtistName: String(attributes, "artistName") ?? string.Empty,
            AlbumName: String(attributes, "albumName"),
            Duration: duration,
            CatalogId: catalogId,
            LibraryId: libraryId);
    }

    /// <summary>
    /// <c>playParams</c> carries an <c>id</c>, an optional <c>kind</c>, an
    /// optional <c>isLibrary</c> flag and an optional <c>catalogId</c>. Only a
    /// missing kind or <c>kind: "song"</c> counts as a song. This normalises
    /// them into "the id you would pass to the other endpoint", which is what
    /// <see cref="MusicSong.CatalogId"/> / <see cref="MusicSong.LibraryId"/>
    /// mean.
    /// </summary>
    public static (string? CatalogId, string? LibraryId) ReadIdentifiers(JsonElement? playParams)
    {
        if (playParams is not { ValueKind: JsonValueKind.Object } p)
        {
            return (null, null);
        }

        string? id = String(p, "id");
        string? kind = String(p, "kind");
        bool isLibrary = Bool(p, "isLibrary");
        bool isCatalogKind = kind is null or "song";

        // An explicit `catalogId` always wins. For example, {id:"123"} gives ("123", null) and
        // {id:"i.x", kind:"song", isLibrary:true} gives (null, "i.x"). A kind other than "song"
        // never takes its id from `id`.
        string? catalogId = String(p, "catalogId") ?? (isCatalogKind && !isLibrary ? id : null);
        string? libraryId = isCatalogKind && isLibrary ? id : null;
        return (catalogId, libraryId);
    }

    /// <summary>The raw <c>next</c> link of a list page, if there is a next page.</summary>
    public static string? ReadNext(JsonElement body) => String(body, "next");

    /// <summary>
    /// Splits a <c>next</c> link such as
    /// <c>/v1/me/library/playlists?include=tracks&amp;limit=50&amp;offset=50</c>
    /// into its path and its <b>decoded</b> query key/value pairs, so the
    /// request can be re-issued through the client's ordinary shape.
    /// </summary>
    public static (string Path, Dictionary<string, string> Query) SplitNext(string next)
    {
        // Keys are ordinal, and a repeated key keeps the last value.
        Dictionary<string, string> query = new(StringComparer.Ordinal);
        int q = next.IndexOf('?', StringComparison.Ordinal);
        if (q < 0)
        {
            return (next, query);
        }

        // The link is split before anything is unescaped, so an encoded %26 or %3D inside a value
        // cannot split it. Empty segments such as "&&" are skipped.
        foreach (string pair in next[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=', StringComparison.Ordinal);
            if (eq < 0)
            {
                // A bare key such as "?debug" maps to an empty value.
                query[Uri.UnescapeDataString(pair)] = string.Empty;
            }
            else
            {
                // The pair splits at the first '=', so "a=b=c" gives a:"b=c". UnescapeDataString
                // leaves '+' as it is.
                query[Uri.UnescapeDataString(pair[..eq])] = Uri.UnescapeDataString(pair[(eq + 1)..]);
            }
        }

        // The returned path excludes the '?' and everything after it.
        return (next[..q], query);
    }

    /// <summary>The <c>error</c> object of a non-2xx call result, made readable.</summary>
    public static (string Message, string? Code) DescribeFailure(
        string what, int? status, JsonElement? body, string? pageError)
    {
        string? statusText = status?.ToString(CultureInfo.InvariantCulture);

        // Only the first entry of `errors` is reported.
        if (body is { } json && Property(json, "errors") is { ValueKind: JsonValueKind.Array } errors
            && errors.GetArrayLength() > 0)
        {
            JsonElement error = errors[0];
            string? title = String(error, "title");
            string? detail = String(error, "detail");
            string? code = String(error, "code");
            // For example, title "Forbidden" and detail "Invalid token" read as "Forbidden:
            // Invalid token". Without a detail, the title stands alone.
            string? reason = string.IsNullOrWhiteSpace(detail)
                ? title
                : title + ": " + detail;
            if (!string.IsNullOrWhiteSpace(reason))
            {
                // The code falls back to the HTTP status text, so a known status always yields
                // some code.
                return ($"Apple Music couldn't {what} (HTTP {statusText ?? "?"}). {reason}", code ?? statusText);
            }
        }

        // `pageError` is used only when the body carries no usable `errors` entry.
        if (!string.IsNullOrWhiteSpace(pageError))
        {
            return ($"Apple Music couldn't {what}: " + pageError, statusText);
        }

        return ($"Apple Music couldn't {what} (HTTP {statusText ?? "?"}).", statusText);
    }

    // --- element helpers ------------------------------------------------------

    /// <summary>The elements of the <c>data</c> array of <c>body</c>, if any.</summary>
    private static IEnumerable<JsonElement> Items(JsonElement body)
    {
        if (Property(body, "data") is { ValueKind: JsonValueKind.Array } data)
        {
            foreach (JsonElement item in data.EnumerateArray())
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// A JSON null counts as absent, so every reader below treats null and missing alike. A
    /// non-object element yields null instead of throwing.
    /// </summary>
    private static JsonElement? Property(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out JsonElement value)
        && value.ValueKind != JsonValueKind.Null
            ? value
            : null;

    private static string? String(JsonElement element, string name) =>
        Property(element, name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;

    private static int? Int(JsonElement element, string name) =>
        Property(element, name) is { ValueKind: JsonValueKind.Number } value
        && value.TryGetInt32(out int number)
            ? number
            : null;

    /// <summary>
    /// Only a literal JSON true counts. The string "true" or the number 1 reads as false.
    /// </summary>
    private static bool Bool(JsonElement element, string name) =>
        Property(element, name) is { ValueKind: JsonValueKind.True };
}
