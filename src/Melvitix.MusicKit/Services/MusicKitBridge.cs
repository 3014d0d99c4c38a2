using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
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
        public NowPlayingItem ToModel()
        {
            return Id != null && Id.Length > 0
                ? new NowPlayingItem(Id, Title, ArtistName, CatalogId, LibraryId)
                : null;
        }
    }
}
