/*
 * Keeps the site map and the two allocated addresses under one lock. Deploy swaps in a new map
 * while holding the lock but starts the new sites only after leaving it, then reports status. Each
 * notification goes to the JsonRpc connection accepted last and is dropped while none has
 * connected; a failed send is only logged. StartAsync loads the JSON config and starts the accept
 * loop before it returns.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Ssl;
using Shared.Vpn;
using StreamJsonRpc;

namespace Shared.Stubs.VpnDriver;

/// <summary>
/// Stands in for the local VPN driver daemon (no TUN device): newline-delimited JSON-RPC on a TCP
/// port of 127.0.0.1 for one client at a time (a new connection replaces the old). On deploy it
/// keeps one tunnel per site to the gateway and reports the sites' statuses; send-to is relayed
/// both ways.
/// </summary>
public sealed class StandInVpnDriver : IAsyncDisposable
{
    private const string ChannelId = "staticid";

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _lock = new();
    private Dictionary<string, DriverSite> _sites = new();
    private string _ip4;
    private string _ip6;
    private JsonRpc _client;

    private StandInVpnDriver(DriverConfig config)
    {
        _listener = new TcpListener(IPAddress.Loopback, config.Port);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public static Task<StandInVpnDriver> StartAsync(string configFile)
    {
        var driver = new StandInVpnDriver(JsonSerializer.Deserialize<DriverConfig>(File.ReadAllText(configFile)));
        SslWrapper.shim_set_log_callback(text => driver.Log($"shim: {text}"), SslWrapper.ShimLogLevel.Level2);
        driver._listener.Start();
        _ = driver.AcceptAsync();
        driver.Log($"Listening on 127.0.0.1:{driver.Port}.");
        return Task.FromResult(driver);
    }

    /// <summary>
    /// Tells the client how long the network has been idle.
    /// </summary>
    public Task SendNetworkIdleStatusAsync(uint secondsIdle) => NotifyAsync("network-idle-status", new { secondsIdle });

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        _listener.Stop();
        Undeploy();
        _client?.Dispose();
    }

    /// <summary>
    /// Keeps the tunnels of unchanged sites, opens those of new or changed ones and closes the rest.
    /// </summary>
    internal void Deploy(SiteConfig siteConfig)
    {
        var started = new List<DriverSite>();
        lock (_lock)
        {
            var sites = new Dictionary<string, DriverSite>();
            foreach (var site in siteConfig.Sites)
            {
                var deployed = new DriverSite(site, siteConfig.ClientCertificateP12, siteConfig.CaCert, this);
                if (_sites.Remove(site.Id, out var current) && current.Deployment == deployed.Deployment)
                {
                    sites[site.Id] = current;
                    continue;
                }

                current?.Stop();
                sites[site.Id] = deployed;
                started.Add(deployed);
            }

            foreach (var removed in _sites.Values)
            {
                removed.Stop();
            }

            _sites = sites;
            _ip4 = siteConfig.Sites.Select(s => s.AllocatedIpv4).FirstOrDefault(ip => ip != null);
            _ip6 = siteConfig.Sites.Select(s => s.AllocatedIpv6).FirstOrDefault(ip => ip != null);
        }

        Log($"Deployed {siteConfig.Sites.Count} site(s), {started.Count} new or changed.");
        started.ForEach(site => site.Start());
        ReportStatus();
    }

    internal void Undeploy()
    {
        lock (_lock)
        {
            foreach (var site in _sites.Values)
            {
                site.Stop();
            }

            _sites = new Dictionary<string, DriverSite>();
            _ip4 = _ip6 = null;
        }

        ReportStatus();
    }

    internal void Disconnect(string siteId)
    {
        lock (_lock)
        {
            _sites.GetValueOrDefault(siteId)?.Disconnect();
        }
    }

    internal void SendTo(VpnDriverControlChannelMessageContract contract)
    {
        DriverSite site;
        lock (_lock)
        {
            site = _sites.GetValueOrDefault(contract.SiteId);
        }

        if (site == null || !site.Send(JsonSerializer.Serialize(contract.Message)))
        {
            ReportSendToError(contract.SiteId);
        }
    }

    internal void LogExtraInfo()
    {
        lock (_lock)
        {
            Log($"Sites: {string.Join("; ", _sites.Select(s => $"{s.Key}: {s.Value.Status}"))}; ip4 {_ip4}, ip6 {_ip6}.");
        }
    }

    internal void ReportStatus()
    {
        // Taken and sent under the lock so that statuses reach the client in order.
        lock (_lock)
        {
            var statuses = _sites.ToDictionary(s => s.Key, s => s.Value.Status);
            _ = NotifyAsync("status", new { sites = statuses, ip4 = _ip4, ip6 = _ip6 });
        }
    }

    internal void ReportError(VpnErrorCode code, string message)
    {
        Log($"Error {code}: {message}");
        _ = NotifyAsync("error", new { code = (int)code, message });
    }

    internal void ReportSendTo(string siteId, JsonElement message) =>
        _ = NotifyAsync("send-to", new { id = ChannelId, siteId, message });

    internal void ReportSendToError(string siteId) =>
        _ = NotifyAsync("send-to-error", new { id = ChannelId, siteId });

    internal void Log(string text) => Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [vpnd] {text}");

    private async Task NotifyAsync(string method, object argument)
    {
        var client = _client;
        if (client == null)
        {
            return;
        }

        try
        {
            await client.NotifyWithParameterObjectAsync(method, argument);
        }
        catch (Exception e) when (e is ConnectionLostException or ObjectDisposedException or IOException)
        {
            Log($"'{method}' not sent: {e.Message}");
        }
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient connection;
            try
            {
                connection = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException)
            {
                return;
            }

            var stream = connection.GetStream();
            var client = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new SystemTextJsonFormatter()), new DriverRpcService(this));
            client.Disconnected += (_, args) => Log($"Client gone: {args.Description}");
            client.StartListening();
            Interlocked.Exchange(ref _client, client)?.Dispose();
            Log("Client connected.");
        }
    }
}
