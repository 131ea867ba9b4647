/*
 * Binds one site's id and log name to the consumers it forwards to. Most handlers are a single
 * call. Revocation and session removal log a warning first, and send-logs first checks that a
 * handler exists. The four remedy handlers all pass their remedy to IRemedyConsumer.ConsumeAsync
 * and return its task, so the caller awaits the consumer.
 */
using Shared.Base.Log;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel;

/// <summary>
/// Hands what one site's gateway pushes to its consumers: remedies to the remedy consumer, token
/// renewal and revocation to the token provider, session-removed to the gateway logic (which logs
/// in again), app updates to the client app source, gateway lists to the site status provider and
/// send-logs to the log sender.
/// </summary>
public class ControlChannelRemedyEvents : IControlChannelRemedyEvents
{
    /// <summary>
    /// Added to each site-scoped forward, because the gateway-list and app payloads carry no site
    /// of their own.
    /// </summary>
    private readonly string _siteId;
    /// <summary>
    /// Prefixes every warning through CreateCallerLog, so log lines name the site and gateway.
    /// </summary>
    private readonly string _debugName;
    private readonly IGatewayLogic _gatewayLogic;
    private readonly IRemedyConsumer _remedyConsumer;
    private readonly ISiteStatusProvider _siteStatusProvider;
    private readonly ITokenProvider _tokenProvider;
    private readonly ClientAppSource _clientAppSource;
    /// <summary>
    /// Null when this client cannot send logs; HandleSendLogs then throws instead of forwarding.
    /// </summary>
    private readonly ISendLogsHandler? _sendLogsHandler;

    public ControlChannelRemedyEvents(string siteId, string debugName, IGatewayLogic gatewayLogic,
        IRemedyConsumer remedyConsumer, ISiteStatusProvider siteStatusProvider, ITokenProvider tokenProvider,
        ClientAppSource clientAppSource, ISendLogsHandler? sendLogsHandler)
    {
        _siteId = siteId;
        _debugName = debugName;
        _gatewayLogic = gatewayLogic;
        _remedyConsumer = remedyConsumer;
        _siteStatusProvider = siteStatusProvider;
        _tokenProvider = tokenProvider;
        _clientAppSource = clientAppSource;
        _sendLogsHandler = sendLogsHandler;
    }

    public void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay) =>
        _siteStatusProvider.RelayGatewayConfig(_siteId, gatewayConfigRelay.Gateways);

    public Task HandleDisplayMessageAsync(RemedyDisplayMessage remedy) => _remedyConsumer.ConsumeAsync(remedy);

    public Task HandleOtpAsync(RemedyOtp remedy) => _remedyConsumer.ConsumeAsync(remedy);

    public Task HandleEnterPasswordAsync(RemedyEnterPassword remedy) => _remedyConsumer.ConsumeAsync(remedy);

    public Task HandleReasonAsync(RemedyReason remedy) => _remedyConsumer.ConsumeAsync(remedy);

    /// <summary>
    /// Renewal and revocation both hand the token id and seconds left to UpdateTokenId; only
    /// revocation also logs the reason as a warning.
    /// </summary>
    public void HandleTokenRenewal(TokenRenewal tokenRenewal) =>
        _tokenProvider.UpdateTokenId(tokenRenewal.Id, tokenRenewal.TimeLeft);

    public void HandleTokenRevocation(TokenRevocation tokenRevocation)
    {
        Log.Warn(_debugName.CreateCallerLog($"Token '{tokenRevocation.Id}' revoked: '{tokenRevocation.Reason}'."));
        _tokenProvider.UpdateTokenId(tokenRevocation.Id, tokenRevocation.TimeLeft);
    }

    public void HandleSessionRemoved(SessionRemoved sessionRemoved)
    {
        Log.Warn(_debugName.CreateCallerLog($"Session removed: '{sessionRemoved.Reason}'. Will log in again."));
        // Calls ForceReconnect on the gateway logic this channel was created for, which is what
        // the warning's "will log in again" refers to.
        _gatewayLogic.ForceReconnect();
    }

    /// <summary>
    /// Passes apps.Apps as it is, possibly null; ClientAppLogic treats a null list as empty and
    /// drops that site's shortcuts.
    /// </summary>
    public void HandleAppUpdate(AppsContract apps) => _clientAppSource.UpdateApps(_siteId, apps.Apps);

    public void HandleSendLogs(string id, string hostname)
    {
        // Throwing NotImplementedException is how IControlChannelRemedyEvents signals that this
        // client cannot send logs.
        if (_sendLogsHandler == null)
        {
            throw new NotImplementedException();
        }
        _sendLogsHandler.SendLogs(id, hostname);
    }
}
