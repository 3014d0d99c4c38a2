namespace Melvitix.MusicKit;

/// <summary>
/// The user cancelled Apple's sign-in dialogue, or it timed out.
/// </summary>
public sealed class MusicKitAuthorizationException : MusicKitException
{
    /// <inheritdoc cref="MusicKitException(string, string?, Exception?)" />
    public MusicKitAuthorizationException(string message, string? code, Exception? inner = null)
        : base(message, code, inner)
    {
    }
}
