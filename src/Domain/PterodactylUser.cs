namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Domain;

/// <summary>
/// What the panel says about a user account: its id and whether it is an administrator.
/// </summary>
internal sealed record PterodactylUser(int Id, bool IsAdministrator);

/// <summary>
/// One page of a search: the matching accounts and the number of pages in total.
/// </summary>
internal sealed record PterodactylUserPage(IReadOnlyList<PterodactylUser> Matches, int TotalPages);
