using Renrelia.Hostpanel.Plugins.Pterodactyl.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Domain.Exceptions;

/// <summary>
/// Raised when the panel API could not be reached or rejected a call.
/// </summary>
internal sealed class PterodactylApiException(string message, PterodactylFailureKind kind = PterodactylFailureKind.NotFound, Exception? innerException = null)
    : Exception(message, innerException)
{
    /// <summary>
    /// Defaults to NotFound, so raisers of any other failure must pass their kind explicitly.
    /// </summary>
    public PterodactylFailureKind Kind { get; } = kind;
}
