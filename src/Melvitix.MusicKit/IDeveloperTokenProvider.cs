namespace Melvitix.MusicKit;

/// <summary>
/// Supplies Apple Music developer tokens (JWT) to the host.
/// </summary>
public interface IDeveloperTokenProvider
{
    /// <summary>
    /// Returns a valid developer token, minting or refreshing as needed.
    /// </summary>
    Task<DeveloperToken> GetTokenAsync(bool forceRefresh = false, CancellationToken ct = default);

    /// <summary>
    /// Invalidates any cached token so the next call mints a fresh one.
    /// </summary>
    void Invalidate();
}
