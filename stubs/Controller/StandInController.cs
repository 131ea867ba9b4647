using System.Net;
using System.Security.Cryptography.X509Certificates;

using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Shared.Stubs.Controller;

/// <summary>
/// Stands in for the VPN controller (an outside REST server): HTTPS on 127.0.0.1 with its own CA,
/// test users, identity providers and sites from its JSON config.
/// </summary>
public sealed class StandInController
{
    private readonly WebApplication _app;
    private readonly Ca _nextCa;
    private X509Certificate2 _serverCertificate;

    private StandInController(WebApplication app, Uri url, string caFingerprint, string dataFolder, Ca nextCa, ControllerConfig config)
    {
        _app = app;
        Config = config;
        _nextCa = nextCa;
        Url = url;
        CaFingerprint = caFingerprint;
        DataFolder = dataFolder;
    }

    public Uri Url { get; }
    public string CaFingerprint { get; }
    public string DataFolder { get; }

    /// <summary>
    /// The loaded config; changes (e.g. profileSettings with links to this controller) apply to later requests.
    /// </summary>
    public ControllerConfig Config { get; }

    public static async Task<StandInController> StartAsync(string configFile)
    {
        var config = ControllerConfig.Load(configFile);
        var dataFolder = Path.GetFullPath(config.DataFolder, Path.GetDirectoryName(Path.GetFullPath(configFile)));
        var ca = Ca.LoadOrCreate(dataFolder, "ca", "CN=Stand-in Controller CA");
        var nextCa = config.CreateNextCa ? Ca.LoadOrCreate(dataFolder, "next-ca", "CN=Stand-in Controller Next CA") : null;

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        StandInController controller = null;
        var serverCertificate = ca.CreateServerCertificate();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, config.Port, listen =>
            listen.UseHttps(https => https.ServerCertificateSelector = (_, _) => controller?._serverCertificate ?? serverCertificate)));
        var app = builder.Build();
        new Endpoints(config, ca, nextCa, dataFolder).Map(app);
        await app.StartAsync();

        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        controller = new StandInController(app, new Uri(address), ca.Fingerprint, dataFolder, nextCa, config) { _serverCertificate = serverCertificate };
        return controller;
    }

    /// <summary>
    /// From now on new TLS connections get a server certificate of the next CA (config createNextCa).
    /// </summary>
    public void RotateCa() => _serverCertificate = _nextCa.CreateServerCertificate();

    public async Task StopAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
