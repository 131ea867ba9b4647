using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

/// <summary>
/// The client half of a gateway's control channel. Requests return at once; their results are
/// polled through the returned handler.
/// </summary>
public interface IControlChannelClient : IDisposable
{
    Connection Connection { get; }
    IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken);
    IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken);
    void BeginSendUnreachableSites(IEnumerable<string> siteNames);
}
