using System.Globalization;
using System.Text.Json.Nodes;
using Hostpanel.Example;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using PterodactylPanel;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Application;
using Xunit;

namespace Renrelia.Hostpanel.Plugins.Pterodactyl.Tests;

/// <summary>
/// Starts the stand-in panel on a free loopback port for each test, and runs the jobs through the
/// real provider joined as the example joins it, with the example's settings.
/// </summary>
public abstract class PanelTest : IAsyncLifetime
{
    private WebApplication _panel = null!;

    protected IConfiguration Configuration { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        _panel = PterodactylPanelApp.Create(0);
        await _panel.StartAsync();
        Configuration = Settings(new());
    }

    public async Task DisposeAsync() => await _panel.DisposeAsync();

    /// <summary>The example's settings on this test's panel port, with the given ones over them.</summary>
    protected IConfiguration Settings(Dictionary<string, string?> overrides) => new ConfigurationBuilder()
        .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "hostpanel.json"))
        .AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Server:Port"] = new Uri(_panel.Urls.First()).Port.ToString(CultureInfo.InvariantCulture),
        })
        .AddInMemoryCollection(overrides).Build();

    /// <summary>Runs one job as the example does; options are words of the form name=value.</summary>
    protected async Task<T> Run<T>(string job, string options = "", Dictionary<string, string>? productOptions = null,
        IConfiguration? settings = null, IPanelTransport? transport = null)
    {
        settings ??= Configuration;
        var named = options.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(o => o.Split('=', 2))
            .ToDictionary(pair => pair[0], pair => pair[1]);
        var provider = transport is null
            ? ExampleHost.CreateProvider(settings, NullLoggerFactory.Instance)
            : new PterodactylProvisioningProvider(settings, NullLogger<PterodactylProvisioningProvider>.Instance, transport);
        return (T)await ExampleHost.RunAsync(provider, job, ExampleHost.Connection(settings, named.GetValueOrDefault("key")),
            named, productOptions ?? new());
    }

    protected Task<PanelActionResult> Act(string job, string options) => Run<PanelActionResult>(job, options);

    protected Task<PanelCreateResult> Create(int service, string package, string client, string email,
        string username = "newbie", Dictionary<string, string>? productOptions = null, IConfiguration? settings = null) =>
        Run<PanelCreateResult>("create",
            $"service={service} package={package} client={client} email={email} username={username} password=pw",
            productOptions, settings);

    /// <summary>What the panel itself holds at an Application API path.</summary>
    protected async Task<JsonNode> Panel(string path)
    {
        var server = ExampleHost.Connection(Configuration);
        using var http = new LoopbackPanelTransport().CreateClient(server);
        http.DefaultRequestHeaders.Authorization = new("Bearer", server.ApiToken);
        return JsonNode.Parse(await http.GetStringAsync(
            new Uri(PanelServerAddress.BaseUri(server, 443), "/api/application/" + path)))!;
    }

    protected async Task<JsonNode> Server(int id) => (await Panel($"servers/{id}"))["attributes"]!;
}
