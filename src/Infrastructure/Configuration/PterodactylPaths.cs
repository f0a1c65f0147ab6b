using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Infrastructure.Configuration;

/// <summary>
/// The paths the panel is asked at, relative to the /api/application prefix,
/// and the names of the operations that use them.
/// </summary>
/// <remarks>
/// Values taken from outside are escaped with Uri.EscapeDataString before
/// they become part of a path or query.
/// </remarks>
internal static class PterodactylPaths
{
    /// <summary>The Application API root every address here sits under.</summary>
    public const string Root = "/api/application/";

    /// <summary>Find server by external ID.</summary>
    public const string FindServerByExternalId = "find-server-by-external-id";

    /// <summary>Find server by internal ID.</summary>
    public const string FindServer = "find-server";

    /// <summary>Account server count.</summary>
    public const string CountServers = "count-servers";

    /// <summary>Find user by external ID.</summary>
    public const string FindUserByExternalId = "find-user-by-external-id";

    /// <summary>Find user by email.</summary>
    public const string FindUserByEmail = "find-user-by-email";

    /// <summary>Create user.</summary>
    public const string CreateUser = "create-user";

    /// <summary>Find egg with the variables included.</summary>
    public const string FindEgg = "find-egg";

    /// <summary>Create server.</summary>
    public const string CreateServer = "create-server";

    /// <summary>Update server build configuration.</summary>
    public const string UpdateBuild = "update-build";

    /// <summary>Suspend server.</summary>
    public const string Suspend = "suspend-server";

    /// <summary>Unsuspend server.</summary>
    public const string Unsuspend = "unsuspend-server";

    /// <summary>Reinstall server.</summary>
    public const string Reinstall = "reinstall-server";

    /// <summary>Delete server.</summary>
    public const string DeleteServer = "delete-server";

    /// <summary>Servers list resource.</summary>
    public const string Servers = "servers";

    /// <summary>Users list resource.</summary>
    public const string Users = "users";

    /// <summary>The build action word the update-build path ends in.</summary>
    public const string BuildAction = "build";

    /// <summary>The action word suspend-server names.</summary>
    public const string SuspendAction = "suspend";

    /// <summary>The action word unsuspend-server names.</summary>
    public const string UnsuspendAction = "unsuspend";

    /// <summary>The action word reinstall-server names.</summary>
    public const string ReinstallAction = "reinstall";

    /// <summary>Servers list page that reads the account count cheaply.</summary>
    public const string ServerCount = "servers?per_page=1";

    /// <summary>The page size asked for on email lookups.</summary>
    public const int UsersPerPage = 100;

    /// <summary>
    /// Escaping stops a "/", "?" or "&amp;" inside the external ID from changing which resource or
    /// query is addressed. "hostpanel-service-42" passes through unchanged, since it holds only
    /// unreserved characters.
    /// </summary>
    public static string ServerByExternalId(string externalId) => "servers/external/" + Uri.EscapeDataString(externalId);

    /// <summary>
    /// Invariant culture keeps the ID as plain digits in every locale. Server(42) gives
    /// "servers/42", and Server(42, SuspendAction) gives "servers/42/suspend". A null action
    /// addresses the server resource itself. The action is appended unescaped, so pass only the
    /// action constants here.
    /// </summary>
    public static string Server(int serverId, string? action = null) =>
        $"servers/{serverId.ToString(System.Globalization.CultureInfo.InvariantCulture)}" +
            (action is null ? string.Empty : "/" + action);

    /// <summary>
    /// This is escaped the same way as ServerByExternalId. A reference accepted by
    /// PterodactylExternalIds.User holds only letters, digits, '-', '.' and '_'. EscapeDataString
    /// leaves all of these as they are, so the stored ID and the path segment agree.
    /// </summary>
    public static string UserByExternalId(string externalId) => "users/external/" + Uri.EscapeDataString(externalId);

    /// <summary>
    /// The email filter plus the page size and the 1-based page number.
    /// </summary>
    public static string UsersByEmail(string email, int page) =>
        string.Create(CultureInfo.InvariantCulture,
            $"users?filter%5Bemail%5D={Uri.EscapeDataString(email)}&per_page={UsersPerPage}&page={page}");

    /// <summary>The egg with its variable definitions included.</summary>
    public static string Egg(int nestId, int eggId) =>
        string.Create(CultureInfo.InvariantCulture, $"nests/{nestId}/eggs/{eggId}?include=variables");
}
