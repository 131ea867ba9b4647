/*
 * Builds gateway logic for a site and gateway named in the current authorization tokens. Each
 * object is wired to a new control-channel factory and its own pair of increasing retry timers.
 * The shared dependencies arrive once through the constructor and are passed to every created
 * object, and GetNumberOfGateways answers from the same token data.
 */
using Shared.Base.Log;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway.Factory;

public class GatewayLogicFactory : IGatewayLogicFactory
{
    private readonly ITextMessageCommunicationFactory _vpnCommunicationFactory;
    private readonly ITokenProvider _tokenProvider;
    private readonly IDeviceClaimsTokenConsumer _deviceTokenConsumer;
    private readonly ISiteStatusProvider _siteStatusProvider;
    private readonly IRemedyConsumer _remedyConsumer;
    private readonly LogPackageHandler _logPackageHandler;

    public GatewayLogicFactory(
        ITextMessageCommunicationFactory vpnCommunicationFactory,
        ITokenProvider tokenProvider,
        IDeviceClaimsTokenConsumer deviceTokenConsumer,
        ISiteStatusProvider siteStatusProvider,
        IRemedyConsumer remedyConsumer,
        LogPackageHandler logPackageHandler)
    {
        _vpnCommunicationFactory = vpnCommunicationFactory;
        _tokenProvider = tokenProvider;
        _deviceTokenConsumer = deviceTokenConsumer;
        _siteStatusProvider = siteStatusProvider;
        _remedyConsumer = remedyConsumer;
        _logPackageHandler = logPackageHandler;
    }

    /// <summary>
    /// Returns null when there is no authorization data, no token whose site name equals siteId, or
    /// no gateway named gatewayName in that site, so callers must check the result.
    /// </summary>
    public IGatewayLogic? CreateGatewayLogic(
        string siteId,
        string gatewayName,
        string debugName,
        ClientAppSource clientAppSource)
    {
        var token = _tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId);
        if (token?.SiteInfo.Gateways.Find(gateway => gateway.Name == gatewayName) == null) return null;
        // The control channel uses the API version recorded in this site's token.
        var factory = new ControlChannelFactory(
            token.SiteInfo.ApiVersion,
            siteId,
            gatewayName,
            debugName,
            _vpnCommunicationFactory,
            _remedyConsumer,
            _siteStatusProvider,
            _tokenProvider,
            clientAppSource,
            _logPackageHandler);

        // Reconnect backoff starts at 1 second and grows to at most 30 seconds.
        var reconnectTimer = new RetryTimerIncreasing(
            (TimePassed)1d,
            (TimePassed)30d
        );

        // Separate backoff for sending unreachable sites, from 3 s to at most 10 s.
        var unreachableSiteTimer = new RetryTimerIncreasing(
            (TimePassed)3d,
            (TimePassed)10d
        );

        Debug.Log.Info(debugName.CreateCallerLog($"Connected to '{gatewayName}'"));
        return new GatewayLogic(
            siteId,
            gatewayName,
            debugName,
            factory,
            _tokenProvider,
            _deviceTokenConsumer,
            reconnectTimer,
            unreachableSiteTimer);
    }

    /// <summary>
    /// Yields 0 when authorization data is missing or no token's site name matches siteId.
    /// </summary>
    public int GetNumberOfGateways(string siteId) {
        return _tokenProvider.AuthorizationData?.Tokens
            .Find(token => token.SiteInfo.Name == siteId)?.SiteInfo.Gateways.Count ?? 0;
    }
    
}
