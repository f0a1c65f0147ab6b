// A stand-in for the Pterodactyl panel, which can't be had here: the Application API routes the
// plug-in calls, over HTTPS on loopback, with what it is told kept in memory while it runs.
using System.Globalization;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PterodactylPanel;

public static class PterodactylPanelApp
{
    public const int DefaultPort = 8443;

    /// <summary>Usage: PterodactylPanel [port] [data file].</summary>
    public static void Main(string[] args) =>
        Create(args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : DefaultPort,
            args.Length > 1 ? args[1] : null).Run();

    /// <summary>The panel on loopback with a self-signed certificate; port 0 takes a free one.</summary>
    public static WebApplication Create(int port, string? dataFile = null)
    {
        var data = JsonNode.Parse(File.ReadAllText(dataFile ?? Path.Combine(AppContext.BaseDirectory, "panel.json")))!;
        var panel = new PanelState(data);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(Certificate())));
        var app = builder.Build();
        app.Use(async (http, next) =>
        {
            if (http.Request.Headers.Authorization != "Bearer " + panel.Key)
            {
                await PanelState.Error(401, "AuthenticationException", "Unauthenticated.").ExecuteAsync(http);
                return;
            }

            await next(http);
        });
        var api = app.MapGroup("/api/application");
        api.MapGet("/servers", (HttpRequest request) => panel.Run(() => panel.Servers(request)));
        api.MapGet("/servers/{id:int}", (int id) => panel.Run(() => panel.Server(id)));
        api.MapGet("/servers/external/{externalId}", (string externalId) => panel.Run(() => panel.ServerByExternalId(externalId)));
        api.MapPost("/servers", (JsonObject body) => panel.Run(() => panel.CreateServer(body)));
        api.MapPatch("/servers/{id:int}/build", (int id, JsonObject body) => panel.Run(() => panel.UpdateBuild(id, body)));
        api.MapPost("/servers/{id:int}/{action}",
            (int id, string action) => panel.Run(() => panel.Act(id, action)));
        api.MapDelete("/servers/{id:int}", (int id) => panel.Run(() => panel.DeleteServer(id)));
        api.MapGet("/users/external/{externalId}", (string externalId) => panel.Run(() => panel.UserByExternalId(externalId)));
        api.MapGet("/users", (HttpRequest request) => panel.Run(() => panel.Users(request)));
        api.MapPost("/users", (JsonObject body) => panel.Run(() => panel.CreateUser(body)));
        api.MapGet("/nests/{nest:int}/eggs/{egg:int}", (int nest, int egg) => panel.Run(() => panel.Egg(nest, egg)));
        return app;
    }

    private static X509Certificate2 Certificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }
}

/// <summary>The panel's state: the data file's locations, eggs and users, and the servers and users it creates.</summary>
internal sealed partial class PanelState(JsonNode data)
{
    private readonly Dictionary<int, JsonObject> _servers = new();
    private readonly Dictionary<int, int> _serverLocations = new();
    private readonly List<JsonObject> _users = data["users"]!.AsArray().Select(user => user!.AsObject()).ToList();
    private int _nextServerId = 1;
    private int _nextAllocationId = 1;

    public string Key { get; } = (string)data["api_key"]!;

    /// <summary>One request at a time, so each answer sees the state the one before left.</summary>
    public IResult Run(Func<IResult> handler)
    {
        lock (this)
        {
            return handler();
        }
    }

    public IResult Servers(HttpRequest request) => Page(_servers.Values.OrderBy(s => (int)s["id"]!), "server", request);

    public IResult Server(int id) => _servers.TryGetValue(id, out var server) ? Item("server", server) : NotFound();

    public IResult ServerByExternalId(string externalId) =>
        _servers.Values.FirstOrDefault(s => (string?)s["external_id"] == externalId) is { } server
            ? Item("server", server)
            : NotFound();

    public IResult CreateServer(JsonObject body)
    {
        var fields = new List<string>();
        int owner = (int)body["user"]!, eggId = (int)body["egg"]!;
        int location = (int)body["deploy"]!["locations"]![0]!;
        if (_users.All(u => (int)u["id"]! != owner))
        {
            fields.Add("user");
        }

        var egg = Eggs().FirstOrDefault(e => (int)e.Egg["id"]! == eggId);
        if (egg.Egg is null)
        {
            fields.Add("egg");
        }

        if (Location(location) is null)
        {
            fields.Add("deploy.locations");
        }
        else
        {
            fields.AddRange(OverCapacity(location, body["limits"]!, null));
        }

        if (fields.Count > 0)
        {
            return Rejection(fields);
        }

        int id = _nextServerId++;
        // Each server gets the next allocation number and a null status. The real panel assigns a
        // free port allocation on a node of the deploy location and marks a new server as
        // installing.
        var server = new JsonObject
        {
            ["id"] = id,
            ["external_id"] = body["external_id"]?.DeepClone(),
            ["uuid"] = Guid.NewGuid().ToString(),
            ["name"] = body["name"]?.DeepClone(),
            ["user"] = owner,
            ["nest"] = egg.Nest,
            ["egg"] = eggId,
            ["allocation"] = _nextAllocationId++,
            ["status"] = null,
            ["suspended"] = false,
            ["limits"] = body["limits"]!.DeepClone(),
            ["feature_limits"] = body["feature_limits"]?.DeepClone(),
            ["container"] = new JsonObject
            {
                ["startup_command"] = body["startup"]?.DeepClone(),
                ["image"] = body["docker_image"]?.DeepClone(),
                ["environment"] = body["environment"]?.DeepClone(),
            },
        };
        _servers[id] = server;
        _serverLocations[id] = location;
        Console.WriteLine($"panel: created server {id} ({server["external_id"]}) for user {owner}");
        return Item("server", server, StatusCodes.Status201Created);
    }

    public IResult UpdateBuild(int id, JsonObject body)
    {
        if (!_servers.TryGetValue(id, out var server))
        {
            return NotFound();
        }

        var fields = new List<string>();
        if ((int?)body["allocation"] != (int)server["allocation"]!)
        {
            fields.Add("allocation");
        }

        fields.AddRange(OverCapacity(_serverLocations[id], body["limits"]!, id));
        if (fields.Count > 0)
        {
            return Rejection(fields);
        }

        server["limits"] = body["limits"]!.DeepClone();
        server["feature_limits"] = body["feature_limits"]?.DeepClone();
        Console.WriteLine($"panel: updated the build of server {id}");
        return Item("server", server);
    }

    public IResult Act(int id, string action)
    {
        if (!_servers.TryGetValue(id, out var server) || action is not ("suspend" or "unsuspend" or "reinstall"))
        {
            return NotFound();
        }

        // A reinstall leaves the status as it was here. The real panel sets it to installing while
        // the install runs.
        if (action != "reinstall")
        {
            server["status"] = action == "suspend" ? "suspended" : null;
            server["suspended"] = action == "suspend";
        }

        Console.WriteLine($"panel: {action} server {id}");
        return Results.NoContent();
    }

    public IResult DeleteServer(int id)
    {
        if (!_servers.Remove(id))
        {
            return NotFound();
        }

        _serverLocations.Remove(id);
        Console.WriteLine($"panel: deleted server {id}");
        return Results.NoContent();
    }

    public IResult UserByExternalId(string externalId) =>
        _users.FirstOrDefault(u => (string?)u["external_id"] == externalId) is { } user ? Item("user", user) : NotFound();

    public IResult Users(HttpRequest request)
    {
        string filter = request.Query["filter[email]"].ToString();
        return Page(_users.Where(u => ((string)u["email"]!).Contains(filter, StringComparison.OrdinalIgnoreCase)), "user",
            request);
    }

    public IResult CreateUser(JsonObject body)
    {
        string? email = (string?)body["email"], username = (string?)body["username"];
        var fields = new List<string>();
        // Only email and username are checked here. The real panel also requires first_name and
        // last_name.
        if (!MailAddress.TryCreate(email, out _) ||
            _users.Any(u => string.Equals((string)u["email"]!, email, StringComparison.OrdinalIgnoreCase)))
        {
            fields.Add("email");
        }

        if (username is null || !UsernamePattern().IsMatch(username) ||
            _users.Any(u => string.Equals((string)u["username"]!, username, StringComparison.OrdinalIgnoreCase)))
        {
            fields.Add("username");
        }

        if (fields.Count > 0)
        {
            return Rejection(fields);
        }

        var user = new JsonObject
        {
            ["id"] = _users.Max(u => (int)u["id"]!) + 1,
            ["external_id"] = body["external_id"]?.DeepClone(),
            ["username"] = username,
            ["email"] = email,
            ["first_name"] = body["first_name"]?.DeepClone(),
            ["last_name"] = body["last_name"]?.DeepClone(),
            ["root_admin"] = false,
        };
        _users.Add(user);
        Console.WriteLine($"panel: created user {user["id"]} ({username})");
        return Item("user", user, StatusCodes.Status201Created);
    }

    public IResult Egg(int nestId, int eggId)
    {
        var egg = Eggs().FirstOrDefault(e => e.Nest == nestId && (int)e.Egg["id"]! == eggId).Egg;
        if (egg is null)
        {
            return NotFound();
        }

        // Variables are always nested in the answer here. The real Application API adds an egg's
        // relationships only when the request asks for them with include=variables.
        var attributes = new JsonObject
        {
            ["id"] = eggId,
            ["nest"] = nestId,
            ["docker_image"] = egg["docker_image"]?.DeepClone(),
            ["startup"] = egg["startup"]?.DeepClone(),
            ["relationships"] = new JsonObject
            {
                ["variables"] = new JsonObject
                {
                    ["object"] = "list",
                    ["data"] = new JsonArray(egg["variables"]!.AsArray()
                        .Select(v => (JsonNode)Wrap("egg_variable", v!.AsObject())).ToArray()),
                },
            },
        };
        return Results.Json(Wrap("egg", attributes));
    }

    public static IResult Error(int status, string code, string detail, JsonObject? meta = null) =>
        Results.Json(new JsonObject
        {
            ["errors"] = new JsonArray(new JsonObject
            {
                ["code"] = code,
                ["status"] = status.ToString(CultureInfo.InvariantCulture),
                ["detail"] = detail,
                ["meta"] = meta,
            }),
        }, statusCode: status);

    private static IResult NotFound() =>
        Error(404, "NotFoundHttpException", "The requested resource could not be found on the server.");

    private static IResult Rejection(IEnumerable<string> fields)
    {
        var errors = fields.Select(field => (JsonNode)new JsonObject
        {
            ["code"] = "ValidationException",
            ["status"] = "422",
            ["detail"] = $"The {field} field is not valid.",
            ["meta"] = new JsonObject { ["source_field"] = field, ["rule"] = "valid" },
        });
        return Results.Json(new JsonObject { ["errors"] = new JsonArray(errors.ToArray()) }, statusCode: 422);
    }

    private static JsonObject Wrap(string kind, JsonObject attributes) =>
        new() { ["object"] = kind, ["attributes"] = attributes.DeepClone() };

    private static IResult Item(string kind, JsonObject attributes, int status = StatusCodes.Status200OK) =>
        Results.Json(Wrap(kind, attributes), statusCode: status);

    private static IResult Page(IEnumerable<JsonObject> items, string kind, HttpRequest request)
    {
        var all = items.ToList();
        int perPage = int.TryParse(request.Query["per_page"], out var size) && size > 0 ? size : 50;
        int page = int.TryParse(request.Query["page"], out var number) && number > 0 ? number : 1;
        var data = all.Skip((page - 1) * perPage).Take(perPage).Select(item => (JsonNode)Wrap(kind, item)).ToArray();
        return Results.Json(new JsonObject
        {
            ["object"] = "list",
            ["data"] = new JsonArray(data),
            ["meta"] = new JsonObject
            {
                ["pagination"] = new JsonObject
                {
                    ["total"] = all.Count,
                    ["count"] = data.Length,
                    ["per_page"] = perPage,
                    ["current_page"] = page,
                    ["total_pages"] = Math.Max(1, (all.Count + perPage - 1) / perPage),
                },
            },
        });
    }

    private IEnumerable<(int Nest, JsonObject Egg)> Eggs() =>
        data["nests"]!.AsArray().SelectMany(nest => nest!["eggs"]!.AsArray()
            .Select(egg => ((int)nest["id"]!, egg!.AsObject())));

    private JsonNode? Location(int id) => data["locations"]!.AsArray().FirstOrDefault(l => (int)l!["id"]! == id);

    /// <summary>The limits that the location has not that much free for, leaving out one server's own use.</summary>
    private IEnumerable<string> OverCapacity(int location, JsonNode limits, int? except)
    {
        // Capacity is checked per location against the data file's memory and disk totals. The
        // real panel has no location totals; it checks each node's memory and disk, allowing for
        // that node's overallocation.
        foreach (var resource in new[] { "memory", "disk" })
        {
            long used = _servers.Where(s => s.Key != except && _serverLocations[s.Key] == location)
                .Sum(s => (long)s.Value["limits"]![resource]!);
            if ((long)limits[resource]! > (long)Location(location)![resource]! - used)
            {
                yield return "limits." + resource;
            }
        }
    }

    [GeneratedRegex(@"^[a-z0-9][a-z0-9_.-]*[a-z0-9]\z")]
    private static partial Regex UsernamePattern();
}
