/*
 * Reads an operator's JSON catalogue into plans keyed by package name, compared ordinally. It can
 * also build one plan from a product's flat options, by rebuilding them as JSON and sending that
 * through the same reader. ReadPlan is the single validator: it rejects unknown members, requires
 * a positive nest, egg, location, memory, disk and cpu, defaults io to 500 and the other counts to
 * 0, and checks int ranges, limits, texts and variable names. A plan that fails is dropped from
 * the catalogue, or comes back null from the options.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Domain;

/// <summary>
/// The catalogue an operator publishes per package as JSON, each plan a nest, an egg, a
/// location, the limits the servers are created with, and variable values overriding the
/// egg's defaults. When a product's options describe the plan instead, those arrive through
/// <see cref="FromProductOptions"/>.
/// </summary>
/// <remarks>
/// A plan that cannot be read is left out of the catalogue.
/// </remarks>
internal sealed class PterodactylPlans
{
    public const int DefaultIoWeight = 500;
    public const int MaxTextLength = PterodactylInputRules.MaxTextLength;
    public const string EnvironmentPrefix = "env.";

    private readonly IReadOnlyDictionary<string, PterodactylPlan> _plans;

    private PterodactylPlans(IReadOnlyDictionary<string, PterodactylPlan> plans, bool isReadable)
    {
        _plans = plans;
        IsReadable = isReadable;
    }

    /// <summary>
    /// Whether the setting was something we could read at all.
    /// </summary>
    public bool IsReadable { get; }

    public int Count => _plans.Count;

    public static PterodactylPlans Parse(string? setting)
    {
        // One result covers a blank setting, a root that is not an object and malformed JSON: an
        // empty catalogue with IsReadable false, so Count is 0 and Find returns null.
        var invalid = new PterodactylPlans(new Dictionary<string, PterodactylPlan>(StringComparer.Ordinal), isReadable: false);
        if (string.IsNullOrWhiteSpace(setting))
        {
            return invalid;
        }

        try
        {
            using var document = JsonDocument.Parse(setting);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return invalid;
            }

            var plans = new Dictionary<string, PterodactylPlan>(StringComparer.Ordinal);
            foreach (var entry in root.EnumerateObject())
            {
                // A bad package name skips only that entry, so a single long or empty key does not
                // make the whole setting unreadable.
                if (entry.Name.Length == 0 || entry.Name.Length > MaxTextLength)
                {
                    continue;
                }

                var plan = ReadPlan(entry.Value);
                if (plan is not null)
                {
                    // The indexer lets a later valid entry under a repeated name replace an
                    // earlier one.
                    plans[entry.Name] = plan;
                }
            }

            return new PterodactylPlans(plans, isReadable: true);
        }
        catch (JsonException)
        {
            return invalid;
        }
    }

    /// <summary>
    /// This only detects that plan-shaped keys are present, such as "memory" or "env.X".
    /// FromProductOptions decides whether they add up to a complete plan.
    /// </summary>
    public static bool DescribesPlan([NotNullWhen(true)] IReadOnlyDictionary<string, string>? options)
        => options is not null && options.Keys.Any(key => KnownMembers.Contains(key) || key.StartsWith(EnvironmentPrefix, StringComparison.Ordinal));

    /// <summary>
    /// Builds a plan from a product's own options. Each managed option is its plan field
    /// under the same name, environment variables under <c>env.</c>. <see langword="null"/>
    /// when the options do not describe a complete plan.
    /// </summary>
    public static PterodactylPlan? FromProductOptions(IReadOnlyDictionary<string, string> options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var root = new JsonObject();
        var environment = new JsonObject();
        foreach (var (name, value) in options)
        {
            // For example, "env.SERVER_JARFILE" becomes environment["SERVER_JARFILE"]. The name is
            // checked later by Variables.
            if (name.StartsWith(EnvironmentPrefix, StringComparison.Ordinal))
            {
                environment[name[EnvironmentPrefix.Length..]] = value;
            }
            else if (name is "dockerImage" or "startup")
            {
                // Texts are copied as strings here and checked for length and content by
                // OptionalText in ReadPlan.
                root[name] = value;
            }
            else if (KnownMembers.Contains(name) && name != "environment" && long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
            {
                // NumberStyles.None accepts bare digits only, so "-1", " 5" or "1,024" fall
                // through to the rejection below. A "0" passes here but is refused by ReadPlan for
                // the required members.
                root[name] = number;
            }
            else
            {
                // An unrecognised key, a literal "environment" key or a non-numeric value for a
                // numeric member rejects the whole option set instead of being ignored.
                return null;
            }
        }

        // With no env. options, "environment" is left out, and Variables then returns an empty
        // dictionary.
        if (environment.Count > 0)
        {
            root["environment"] = environment;
        }

        // The round trip through JSON makes option plans obey exactly the catalogue rules.
        // Required members that are missing make ReadPlan return null.
        using var document = JsonDocument.Parse(root.ToJsonString());
        return ReadPlan(document.RootElement);
    }

    public PterodactylPlan? Find(string? package)
    {
        return package is not null && _plans.TryGetValue(package, out var plan) ? plan : null;
    }

    /// <summary>
    /// Every plan, from the catalogue or from options, is built or rejected here.
    /// </summary>
    private static PterodactylPlan? ReadPlan(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // An unknown member such as a misspelt "memroy" rejects the plan instead of letting a
        // default apply silently.
        foreach (var property in value.EnumerateObject())
        {
            if (!KnownMembers.Contains(property.Name))
            {
                return null;
            }
        }

        // Integer returns the fallback when the member is absent and null when it is present but
        // not an integer. A null here therefore means missing or malformed.
        var nest = Integer(value, "nest", null);
        var egg = Integer(value, "egg", null);
        var location = Integer(value, "location", null);
        var memory = Integer(value, "memory", null);
        var disk = Integer(value, "disk", null);
        var cpu = Integer(value, "cpu", null);
        var swap = Integer(value, "swap", 0L);
        var io = Integer(value, "io", DefaultIoWeight);
        var databases = Integer(value, "databases", 0L);
        var backups = Integer(value, "backups", 0L);
        var allocations = Integer(value, "allocations", 0L);

        if (nest is null or <= 0 || egg is null or <= 0 || location is null or <= 0 || memory is null or <= 0
            || disk is null or <= 0 || cpu is null or <= 0)
        {
            return null;
        }

        // The optional counts are null only when malformed. The int.MaxValue checks keep the casts
        // below from wrapping; an io of 3000000000, for example, rejects the plan. Memory, disk
        // and swap stay long.
        if (swap is null || io is null || databases is null || backups is null || allocations is null
            || cpu > int.MaxValue || io > int.MaxValue || databases > int.MaxValue || backups > int.MaxValue
            || allocations > int.MaxValue || nest.Value > int.MaxValue || egg.Value > int.MaxValue
            || location.Value > int.MaxValue)
        {
            return null;
        }

        var limits = new PterodactylLimits(memory.Value, swap.Value, disk.Value, (int)io.Value, (int)cpu.Value, (int)databases.Value, (int)backups.Value, (int)allocations.Value);
        if (!limits.AreValid() || !OptionalText(value, "dockerImage", out var dockerImage) || !OptionalText(value, "startup", out var startup))
        {
            return null;
        }

        var variables = Variables(value);
        if (variables is null)
        {
            return null;
        }

        return new PterodactylPlan((int)nest.Value, (int)egg.Value, (int)location.Value, limits, dockerImage, startup, variables);
    }

    /// <summary>
    /// For example, {"io": 1.5} fails TryGetInt64 and gives null, which rejects the plan, while a
    /// plan with no "io" gets 500.
    /// </summary>
    private static long? Integer(JsonElement plan, string name, long? fallback)
    {
        if (!plan.TryGetProperty(name, out var property))
        {
            return fallback;
        }

        return property.ValueKind == JsonValueKind.Number && property.TryGetInt64(out var value) ? value : null;
    }

    private static bool OptionalText(JsonElement plan, string name, out string? text)
    {
        text = null;
        // A missing or JSON-null text means no override and still counts as success.
        if (!plan.TryGetProperty(name, out var property) || property.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        // Startup is measured against its own maximum and dockerImage against MaxTextLength. A
        // non-string value fails.
        if (property.ValueKind != JsonValueKind.String || property.GetString() is not { } value || !PterodactylInputRules.IsSendable(value, name == "startup" ? PterodactylInputRules.MaxStartupLength : MaxTextLength))
        {
            return false;
        }

        text = value;
        return true;
    }

    private static Dictionary<string, string>? Variables(JsonElement plan)
    {
        var variables = new Dictionary<string, string>(StringComparer.Ordinal);
        // Without an environment object the plan simply overrides no egg variables.
        if (!plan.TryGetProperty("environment", out var values) || values.ValueKind == JsonValueKind.Null)
        {
            return variables;
        }

        if (values.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (var variable in values.EnumerateObject())
        {
            // One non-string value, such as a number or boolean, or one invalid name rejects the
            // entire plan.
            if (variable.Value.ValueKind != JsonValueKind.String || !PterodactylInputRules.IsVariableName(variable.Name))
            {
                return null;
            }

            variables[variable.Name] = variable.Value.GetString() ?? string.Empty;
        }

        return variables;
    }

    /// <summary>
    /// The same ordinal whitelist serves DescribesPlan, FromProductOptions and ReadPlan.
    /// </summary>
    private static readonly HashSet<string> KnownMembers = new(StringComparer.Ordinal)
    {
        "nest", "egg", "location", "memory", "swap", "disk", "io", "cpu", "databases", "backups", "allocations",
        "dockerImage", "startup", "environment",
    };
}
