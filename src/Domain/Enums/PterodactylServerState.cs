namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Domain.Enums;

/// <summary>
/// A server's state as the panel reports it; PterodactylServerStates maps the panel's text.
/// </summary>
internal enum PterodactylServerState
{
    Ready,
    Installing,
    InstallFailed,
    ReinstallFailed,
    Suspended,
    RestoringBackup,
    Unknown,
}
