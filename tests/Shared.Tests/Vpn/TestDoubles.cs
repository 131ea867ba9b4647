using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Channels;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Utility.Json;

namespace Shared.Tests.Vpn;

/// <summary>
/// Tokens for one site "site1" with gateway "gw1", held by a real TokenProvider.
/// </summary>
public static class TestTokens
{
    /// <summary>
    /// Passing a suffix sets TrustedNetworkCheckDnsSuffix; if it is left null, no suffix is set.
    /// </summary>
    public static TokenProvider CreateProvider(string trustedDnsSuffix = null)
    {
        var provider = new TokenProvider();
        // The token strings are plain placeholders, not signed JWTs.
        provider.ClaimsToken = new ClaimsToken("claims-jwt", new ClaimsTokenInfo { TokenId = "c1", DistinguishedName = "CN=user" });
        var site = new SiteInfo
        {
            Id = "s1", Name = "site1", ApiVersion = 3,
            Gateways = new List<GatewayInfo> { new() { Name = "gw1", Host = "127.0.0.1", Weight = 1 } }
        };
        // The same SiteEntitlements instance is used by both the token and the SiteEntitlements
        // list.
        var siteEntitlements = new SiteEntitlements("site1", new List<EntitlementContract>());
        provider.AuthorizationData = new AuthorizationData
        {
            Tokens = new List<EntitlementToken>
            {
                new("entitlement-jwt", new TokenInfo("e1", DateTime.Now.AddHours(1), "10.0.0.2", "fd00::2"), site, siteEntitlements)
            },
            SiteEntitlements = new List<SiteEntitlements> { siteEntitlements },
            TrustedNetworkCheckDnsSuffix = trustedDnsSuffix
        };
        return provider;
    }
}

public class FakeDeviceClaims : IDeviceClaimsTokenConsumer
{
    public DeviceClaimsToken DeviceClaimsToken { get; } = new(new Dictionary<string, object> { ["os"] = "linux" });
    /// <summary>
    /// Never raised, so the claims stay fixed for the life of the object.
    /// </summary>
    public event Action<DeviceClaimsToken> DeviceClaimsUpdated;
}

public class FakeRemedyConsumer : IRemedyConsumer
{
    public ConcurrentQueue<IConsumable> Consumed { get; } = new();

    /// <summary>
    /// Records consumables in arrival order and completes synchronously.
    /// </summary>
    public Task ConsumeAsync(IConsumable consumable)
    {
        Consumed.Enqueue(consumable);
        return Task.CompletedTask;
    }
}

public class FakeCertificateProvider : ICertificateProvider
{
    public event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
    public event CaCertificateInfoUpdated OnCaCertificateUpdated;
    public string CaCertificate { get; set; } = "ca-pem";
    /// <summary>
    /// Set by the code under test; the driver tests poll it for VpnCert.
    /// </summary>
    public CertificationForceUpdate CertificationForceUpdate { get; set; }
    public string VpnCertificate { get; set; } = "client-p12";
    public SpaConfig GetSpa(EntitlementToken entitlementToken) => new();

    /// <summary>
    /// Fetching and removing certificates is not modelled, and each of these members throws.
    /// </summary>
    public string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage, bool throwIfNotStoredInSystem) => throw new NotSupportedException();
    public void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher) => throw new NotSupportedException();
    public bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName) => throw new NotSupportedException();
    public void CleanLoginTokens() => throw new NotSupportedException();
    public void RemoveClientCertificate(ControllerUrl controllerUrl) => throw new NotSupportedException();
}

/// <summary>
/// The gateway's end of a site's control channel: texts sent go to the given action, texts
/// delivered are read.
/// </summary>
public class GatewayChannel : ITextMessageCommunication
{
    private readonly Action<string> _send;
    private readonly Channel<string> _incoming = Channel.CreateUnbounded<string>();

    public GatewayChannel(Action<string> send) => _send = send;

    /// <summary>
    /// Writes into an unbounded channel, so it never blocks. After Dispose the write is refused and
    /// the text is dropped.
    /// </summary>
    public void Deliver(string text) => _incoming.Writer.TryWrite(text);

    /// <summary>
    /// Waits until a text is delivered. Once the channel is disposed and drained, the read fails
    /// with ChannelClosedException.
    /// </summary>
    public async Task<string> ReadMessageAsync() => await _incoming.Reader.ReadAsync();
    public Task SendMessageAsync(string message)
    {
        // The action runs on the caller's thread before the returned task is handed back.
        _send(message);
        return Task.CompletedTask;
    }
    /// <summary>
    /// Completes only the incoming side; later sends still reach the action.
    /// </summary>
    public void Dispose() => _incoming.Writer.TryComplete();
}

/// <summary>
/// Carries the sites' control-channel messages straight to in-process gateways, as the driver's
/// send-to would.
/// </summary>
public class LoopbackCarrier : IVpnDriverControlChannelCommunication
{
    private readonly ConcurrentDictionary<string, GatewayChannel> _gateways = new();

    public event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
    /// <summary>
    /// This event and the next are never raised.
    /// </summary>
    public event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;
    public event ConnectionChangedDelegate OnConnectionChanged;

    /// <summary>
    /// Keeps one end per site. Texts that the gateway end sends are parsed and raised as a received
    /// message for that site id, and Clone detaches the element from its JsonDocument so handlers
    /// can keep it.
    /// </summary>
    public GatewayChannel GatewayEndFor(string siteId) => _gateways.GetOrAdd(siteId, id =>
        new GatewayChannel(text => OnControlChannelMessageReceived?.Invoke(id, JsonDocument.Parse(text).RootElement.Clone())));

    /// <summary>
    /// Looks the site up with the indexer, so GatewayEndFor must already have been called for that
    /// site; otherwise this throws KeyNotFoundException.
    /// </summary>
    public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract) =>
        _gateways[contract.SiteId].Deliver(Serializer.ToJson(contract.Message));
}

public class FakeSystemInformation : ISystemInformationProvider
{
    public List<NetworkInterface> Interfaces { get; set; } = new();
    public List<string> DnsSuffixes { get; set; } = new();

    /// <summary>
    /// Returns the list exactly as set, with no filtering.
    /// </summary>
    public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces() => Interfaces;
    public IEnumerable<string> GetDnsSuffixes() => DnsSuffixes;

    /// <summary>
    /// Members the tests do not need throw; the others return fixed answers.
    /// </summary>
    public Os OsInformation => throw new NotSupportedException();
    public DeviceInfo DeviceInfo => throw new NotSupportedException();
    public bool IsAdmin() => false;
    public string GetClientVersion() => "1.0";
    public string GetLocale() => "en_us";
    public ComparableDictionary GetCustomClaims() => throw new NotSupportedException();
    public ComparableList GetMacAddresses() => new();
    public ComparableList GetFilteredMacAddresses() => new();
    public bool IsFirewallEnabled() => false;
}
