using Renrelia.Hostpanel.Plugins.Pterodactyl.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Domain.Exceptions;

/// <summary>
/// Raised when the panel API could not be reached or rejected a call.
/// </summary>
internal sealed class PterodactylApiException(string message, PterodactylFailureKind kind = PterodactylFailureKind.NotFound, Exception? innerException = null)
    : Exception(message, innerException)
{
    /// <summary>The form the channel, reader and client raise: the call, why, and the status if one came.</summary>
    public PterodactylApiException(string operation, PterodactylFailureKind kind, int? status, string message)
        : this($"Pterodactyl {operation} failed: {message}" + (status is null ? "." : $" (HTTP {status})."), kind)
    {
    }

    /// <summary>
    /// Defaults to NotFound, so raisers of any other failure must pass their kind explicitly.
    /// </summary>
    public PterodactylFailureKind Kind { get; } = kind;
}
