// An example that does the Hostpanel host's part, which can't be had here: it reads the host's
// settings, creates the real plug-in, and runs one job against the panel the settings name.
using System.Globalization;
using System.Net.Security;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.Pterodactyl.Application;

namespace Hostpanel.Example;

/// <summary>
/// Does the host's part in one process: Main parses the arguments, CreateProvider and Connection
/// build what the host would supply, and RunAsync turns the job name into one interface call.
/// </summary>
public static class ExampleHost
{
    /// <summary>Usage: Example JOB [--service ID] [--ref REF] [--package NAME] [--option KEY=VALUE]...
    /// [--client REF] [--email E] [--name N] [--username U] [--password P] [--key KEY]</summary>
    public static async Task<int> Main(string[] args)
    {
        // hostpanel.json is read from the program's folder, not the working directory. AddJsonFile
        // treats it as required, so Build throws when it is missing, before the try block below.
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "hostpanel.json")).Build();
        var options = new Dictionary<string, string>();
        var productOptions = new Dictionary<string, string>();
        // args[0] is the job, so flag-value pairs are read from index 1, and a last flag with no
        // value after it is dropped. For example, create --service 7 --option memory=512 gives
        // options service 7 and product option memory 512.
        for (int i = 1; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--option")
            {
                // Splitting into two parts at most keeps any later '=' in the value, so env.X=a=b
                // gives key env.X and value a=b. A pair without '=' gets an empty value.
                var pair = args[i + 1].Split('=', 2);
                productOptions[pair[0]] = pair.Length > 1 ? pair[1] : string.Empty;
            }
            else
            {
                // Every other flag loses its leading dashes, so --key is read back as key. A
                // repeated flag keeps its last value.
                options[args[i].TrimStart('-')] = args[i + 1];
            }
        }

        using var loggers = LoggerFactory.Create(logging => logging.AddSimpleConsole(console => console.SingleLine = true));
        var provider = CreateProvider(configuration, loggers);
        try
        {
            var server = Connection(configuration, options.GetValueOrDefault("key"));
            // With no arguments the job is the empty string. RunAsync rejects that as unknown, so
            // the run ends with exit code 1.
            Console.WriteLine(await RunAsync(provider, args.FirstOrDefault() ?? "", server, options, productOptions));
            return 0;
        }
        catch (Exception exception)
        {
            loggers.CreateLogger("Hostpanel").LogError(exception, "The plug-in's job {Job} failed.", args.FirstOrDefault());
            return 1;
        }
    }

    public static PterodactylProvisioningProvider CreateProvider(IConfiguration configuration, ILoggerFactory loggers) =>
        new(configuration, loggers.CreateLogger<PterodactylProvisioningProvider>(), new LoopbackPanelTransport());

    /// <summary>The panel server from the settings' Server section; apiKey, when given, replaces its key.</summary>
    public static PanelServerConnection Connection(IConfiguration configuration, string? apiKey = null)
    {
        // Missing keys take defaults: ServerId 1, an empty HostName, no Port, and UseSsl only when
        // the value parses as true. A ServerId or Port that is not an integer makes int.Parse
        // throw. An empty apiKey still replaces ApiToken, since only null falls through. Each
        // child of Settings becomes one entry.
        var section = configuration.GetSection("Server");
        return new PanelServerConnection
        {
            ServerId = int.Parse(section["ServerId"] ?? "1", CultureInfo.InvariantCulture),
            HostName = section["HostName"] ?? string.Empty,
            Port = section["Port"] is { } port ? int.Parse(port, CultureInfo.InvariantCulture) : null,
            UseSsl = bool.TryParse(section["UseSsl"], out var useSsl) && useSsl,
            ApiToken = apiKey ?? section["ApiToken"] ?? string.Empty,
            Settings = new PanelServerSettings(section.GetSection("Settings").GetChildren()
                .ToDictionary(setting => setting.Key, setting => setting.Value)),
        };
    }

    /// <summary>Runs one job through the plug-in's interfaces, as the host calls it, and returns its result.</summary>
    public static async Task<object> RunAsync(IProvisioningPanelReinstallPlugin panel, string job,
        PanelServerConnection server, IReadOnlyDictionary<string, string> options,
        IReadOnlyDictionary<string, string> productOptions)
    {
        // The service id defaults to 1, the reference to null and the package name to empty when
        // their flags are absent.
        var service = new PanelService(int.Parse(options.GetValueOrDefault("service") ?? "1", CultureInfo.InvariantCulture),
            options.GetValueOrDefault("ref"));
        var package = new PanelPackage(options.GetValueOrDefault("package") ?? string.Empty);
        var ct = CancellationToken.None;
        // check-names is the one job reached through IProvisioningPanelAccountRulesPlugin, so the
        // cast throws if the plug-in lacks that interface. An unknown job throws
        // ArgumentException, which Main logs and turns into exit code 1.
        return job switch
        {
            "create" => await panel.CreateAccountAsync(new PanelCreateAccountContext(service, server, package,
                productOptions, new PanelClient(options.GetValueOrDefault("client") ?? string.Empty,
                    options.GetValueOrDefault("email"), options.GetValueOrDefault("name") ?? string.Empty),
                options.GetValueOrDefault("username") ?? string.Empty, options.GetValueOrDefault("password") ?? string.Empty), ct),
            "suspend" => await panel.SuspendAccountAsync(new PanelSuspendContext(server, service), ct),
            "unsuspend" => await panel.UnsuspendAccountAsync(new PanelAccountContext(server, service), ct),
            "terminate" => await panel.TerminateAccountAsync(new PanelTerminateContext(server, service), ct),
            "change-package" => await panel.ChangePackageAsync(
                new PanelChangePackageContext(server, service, package, productOptions), ct),
            "reinstall" => await panel.ReinstallAccountAsync(new PanelAccountContext(server, service), ct),
            "test-connection" => await panel.TestConnectionAsync(new PanelTestConnectionContext(server), ct),
            "check-names" => await ((IProvisioningPanelAccountRulesPlugin)panel).CheckAccountNamesAsync(
                new PanelAccountNamesContext(options.GetValueOrDefault("username")), ct),
            "change-password" => await panel.ChangePasswordAsync(
                new PanelChangePasswordContext(server, service, options.GetValueOrDefault("password") ?? string.Empty), ct),
            "sso" => await panel.CreateSsoLinkAsync(new PanelSsoContext(server, service), ct),
            "usage" => await panel.GetUsageAsync(new PanelAccountContext(server, service), ct),
            "list-accounts" => await panel.ListAccountsAsync(new PanelListAccountsContext(server), ct),
            _ => throw new ArgumentException($"Unknown job '{job}'.", nameof(job)),
        };
    }
}

/// <summary>
/// The host's transport: a client of its own for each call, which also trusts a self-signed
/// certificate on loopback, the stand-in panel's.
/// </summary>
public sealed class LoopbackPanelTransport : IPanelTransport
{
    /// <summary>
    /// Each call gets a new client and handler. A certificate with no policy errors passes for any
    /// host. One with errors, such as the PterodactylPanel program's self-signed one, passes only
    /// when the request URI is loopback, localhost included.
    /// </summary>
    public HttpClient CreateClient(PanelServerConnection server) => new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = (request, _, _, errors) =>
            errors == SslPolicyErrors.None || request.RequestUri?.IsLoopback == true,
    });
}
