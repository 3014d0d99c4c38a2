/*
 * Checks how AppleJson reads Apple Music JSON into the library's records: playlists and songs from
 * a "data" array, songs from a search result, the path and decoded query of a next-page link, and
 * the message and code of a failure. Each test passes a JSON literal through Json and compares
 * what the reader returns, so the assertions fix which fields are read and how gaps are filled.
 */
using System.Text.Json;
using Melvitix.MusicKit;
using Xunit;

public class AppleJsonTests
{
    /// <summary>
    /// Gives each reader the root element, as it would get from a parsed response body.
    /// </summary>
    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void ReadsAPlaylistAndASongWithTheirNames()
    {
        // The type "library-playlists" alone marks the playlist as a library one, and trackCount
        // becomes its third field.
        var playlist = AppleJson.ReadPlaylists(Json("""{"data":[{"id":"p.1","type":"library-playlists","attributes":{"name":"Mix","trackCount":3}}]}""")).Single();
        var song = AppleJson.ReadSongs(Json("""{"data":[{"id":"i.1","attributes":{"name":"Song","artistName":"Artist","albumName":"Album"}}]}""")).Single();

        Assert.Equal(new MusicPlaylist("p.1", "Mix", 3, true), playlist);
        Assert.Equal(("Song", "Artist", "Album"), (song.Title, song.ArtistName, song.AlbumName));
    }

    [Fact]
    public void APlaylistIsALibraryOneByPlayParamsToo()
    {
        // p.2 counts as a library playlist through playParams.isLibrary, pl.3 has no such flag and
        // no trackCount, so it gets false and null, and the entry without an id is left out of the
        // result.
        var playlists = AppleJson.ReadPlaylists(Json("""
            {"data":[
              {"id":"p.2","type":"playlists","attributes":{"name":"Mine","playParams":{"isLibrary":true}}},
              {"id":"pl.3","type":"playlists","attributes":{"name":"Apple's"}},
              {"type":"playlists","attributes":{"name":"No id"}}]}
            """));

        Assert.Equal([new MusicPlaylist("p.2", "Mine", null, true), new MusicPlaylist("pl.3", "Apple's", null, false)], playlists);
    }

    [Fact]
    public void ReadsSongsTitlesDurationsAndIdentifiers()
    {
        // The first song has only "title", which still becomes Title, and 61000 ms becomes 61 s. A
        // catalogue song takes its catalogue id from playParams.id, a library song takes it from
        // catalogId and its library id from id, and a musicVideo gets neither id.
        var songs = AppleJson.ReadSongs(Json("""
            {"data":[
              {"id":"1","attributes":{"title":"Catalogue","durationInMillis":61000,"playParams":{"id":"1","kind":"song"}}},
              {"id":"i.2","attributes":{"name":"Library","playParams":{"id":"i.2","kind":"song","isLibrary":true,"catalogId":"2"}}},
              {"id":"3","attributes":{"name":"Video","playParams":{"id":"3","kind":"musicVideo"}}}]}
            """));

        Assert.Equal(("Catalogue", TimeSpan.FromSeconds(61), "1", (string?)null), (songs[0].Title, songs[0].Duration, songs[0].CatalogId, songs[0].LibraryId));
        Assert.Equal(("2", "i.2"), (songs[1].CatalogId, songs[1].LibraryId));
        Assert.Equal(((string?)null, (string?)null), (songs[2].CatalogId, songs[2].LibraryId));
    }

    [Fact]
    public void ASearchWithoutSongsFindsNone()
    {
        // A result with no "songs" key gives an empty list.
        Assert.Empty(AppleJson.ReadSearchSongs(Json("""{"results":{"albums":{"data":[]}}}""")));
    }

    [Fact]
    public void SplitNextDecodesTheNextLink()
    {
        // The path stops at '?', and each query value is decoded, so %20 becomes a space.
        var (path, query) = AppleJson.SplitNext("/v1/me/library/playlists?limit=100&offset=100&term=a%20b");

        Assert.Equal("/v1/me/library/playlists", path);
        Assert.Equal(new Dictionary<string, string> { ["limit"] = "100", ["offset"] = "100", ["term"] = "a b" }, query);
    }

    [Fact]
    public void DescribeFailureUsesAppleErrorsThenThePageErrorThenTheStatus()
    {
        // Apple's errors array wins and gives "title: detail" and its own code. A page error
        // follows the colon with no code. With neither, the HTTP status becomes the code.
        var apple = AppleJson.DescribeFailure("search", 403, Json("""{"errors":[{"title":"Forbidden","detail":"No subscription","code":"40300"}]}"""), null);
        var page = AppleJson.DescribeFailure("search", null, null, "Failed to fetch");
        var bare = AppleJson.DescribeFailure("search", 500, null, null);

        Assert.Equal(("Apple Music couldn't search (HTTP 403). Forbidden: No subscription", "40300"), apple);
        Assert.Equal(("Apple Music couldn't search: Failed to fetch", null), page);
        Assert.Equal(("Apple Music couldn't search (HTTP 500).", "500"), bare);
    }
}
