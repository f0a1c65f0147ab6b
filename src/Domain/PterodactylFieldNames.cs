/*
 * Holds as constants the string names the plugin reads and stores, and gathers seven of them, Egg
 * through Deploy, into the ordered PlanFields list.
 */
namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Domain;

/// <summary>
/// The field names the plugin reads and stores.
/// </summary>
internal static class PterodactylFieldNames
{
    /// <summary>
    /// ExternalId, Username and Password are not in PlanFields, so code that walks that list never
    /// sees them.
    /// </summary>
    public const string ExternalId = "external_id";

    public const string Username = "username";

    public const string Password = "password";

    public const string Egg = "egg";

    public const string DockerImage = "docker_image";

    public const string Startup = "startup";

    public const string Environment = "environment";

    public const string Limits = "limits";

    public const string FeatureLimits = "feature_limits";

    public const string Deploy = "deploy";

    /// <summary>The plan fields.</summary>
    public static readonly IReadOnlyList<string> PlanFields =
    [
        Egg,
        DockerImage,
        Startup,
        Environment,
        Limits,
        FeatureLimits,
        Deploy,
    ];
}
