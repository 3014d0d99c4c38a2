namespace Melvitix.MusicKit;

/// <summary>
/// A failure of the library, with a short code that callers can act on.
/// </summary>
public class MusicKitException : Exception
{
    /// <param name="message">What went wrong, readable by a person.</param>
    /// <param name="code">The failure's code, e.g. <c>PAGE_GONE</c> or an HTTP status.</param>
    /// <param name="inner">The failure that caused this one, if any.</param>
    public MusicKitException(string message, string? code, Exception? inner = null)
        : base(message, inner)
    {
        Code = code;
    }

    /// <summary>The failure's code, e.g. <c>PAGE_GONE</c> or an HTTP status.</summary>
    public string? Code { get; }
}
