namespace Melvitix.MusicKit;

/// <summary>
/// How a <see cref="MusicKitHost"/> should be built.
/// </summary>
public sealed class MusicKitOptions
{
    /// <summary>
    /// How the host obtains developer tokens. Required.
    /// </summary>
    public required IDeveloperTokenProvider DeveloperTokenProvider { get; init; }

    /// <summary>
    /// Folder for the WebView2 user-data environment — cookies, cache and
    /// Apple's own storage. Give each profile on a box its own folder.
    /// </summary>
    public required string UserDataFolder { get; init; }

    /// <summary>
    /// The application name Apple's API might ask for. Defaults to the
    /// library's own name; override it with your application's.
    /// </summary>
    public string AppName { get; init; } = "Melvitix.MusicKit";

    /// <summary>
    /// The application version. Defaults to the library's version; override
    /// it with your application's.
    /// </summary>
    public string AppBuild { get; init; } = "0.1.0";

    /// <summary>
    /// How long before expiry a token is considered stale, and therefore
    /// eligible for rotation. Defaults to ten minutes.
    /// </summary>
    public TimeSpan RotationLeadTime { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The longest any one bridge call may take. Defaults to thirty seconds.
    /// </summary>
    public TimeSpan CallTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The longest wait for the user on Apple's sign-in dialogue.
    /// Defaults to three minutes.
    /// </summary>
    public TimeSpan AuthorizeTimeout { get; init; } = TimeSpan.FromMinutes(3);

    /// <summary>
    /// The scheme-less host the embedded page is served from. Must be a
    /// host, not an origin — no scheme, no trailing slash, no file path.
    /// </summary>
    internal string VirtualHost { get; init; } = "musickit.melvitix.local";
}
