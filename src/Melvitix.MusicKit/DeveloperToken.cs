namespace Melvitix.MusicKit;

/// <summary>
/// A signed Apple Music developer token, as handed out by an
/// <see cref="IDeveloperTokenProvider"/>.
/// </summary>
/// <param name="Token">The raw JWT.</param>
/// <param name="ExpiresAt">
/// When the provider expects to need a fresh one.
/// </param>
public sealed record DeveloperToken(string Token, DateTimeOffset ExpiresAt);
