namespace Melvitix.MusicKit;

/// <summary>
/// Apple Music authorization state for the user's storefront.
/// </summary>
public enum MusicAuthorizationStatus
{
    /// <summary>User has not been asked.</summary>
    NotDetermined = 0,

    /// <summary>User granted access.</summary>
    Authorized = 1,

    /// <summary>User denied access.</summary>
    NotAuthorized = 2,
}
