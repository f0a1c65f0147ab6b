namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Domain.Enums;

/// <summary>
/// Why a panel call failed, so callers can tell a rejected key from an unreachable panel.
/// </summary>
internal enum PterodactylFailureKind
{
    NotFound,
    Unauthorized,
    Forbidden,
    /// <summary>The panel answered 401 to the Application API key.</summary>
    CredentialsRejected,
    /// <summary>The panel answered 403: the key lacks the permission.</summary>
    AccessDenied,
    UnexpectedStatus,
    ResponseTooLarge,
    UnexpectedHost,
    TransportFailed,
    TimedOut,
    MalformedAnswer,
}
