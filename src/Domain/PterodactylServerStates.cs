/*
 * Turns the panel's status text into a PterodactylServerState. A null status means Ready, the five
 * known lowercase strings map to their own states, and anything else becomes Unknown.
 */
using Renrelia.Hostpanel.Plugins.Pterodactyl.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Domain;

/// <summary>
/// Maps the panel's textual server states.
/// </summary>
internal static class PterodactylServerStates
{
    public const string Installing = "installing";
    public const string InstallFailed = "install_failed";
    public const string ReinstallFailed = "reinstall_failed";
    public const string Suspended = "suspended";
    public const string RestoringBackup = "restoring_backup";

    /// <summary>
    /// Matching is exact and case-sensitive, so "Suspended" maps to Unknown.
    /// </summary>
    public static PterodactylServerState Parse(string? status) => status switch
    {
        null => PterodactylServerState.Ready,
        Installing => PterodactylServerState.Installing,
        InstallFailed => PterodactylServerState.InstallFailed,
        ReinstallFailed => PterodactylServerState.ReinstallFailed,
        Suspended => PterodactylServerState.Suspended,
        RestoringBackup => PterodactylServerState.RestoringBackup,
        _ => PterodactylServerState.Unknown,
    };
}
