/*
 * Each CreateControlChannelClient call opens a text channel for the site from the VPN
 * communication factory and runs JSON-RPC over it. It registers a local RPC target that routes the
 * gateway's pushes into a new ControlChannelRemedyEvents bound to the calling gateway logic. The
 * client wrapper is built before StartListening begins reading incoming messages. Only the most
 * recent text channel is kept, and CleanUp disposes just that one.
 */
using Shared.Base.Log;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel.Factory;

/// <summary>
/// Opens control channels to one gateway: JSON-RPC (System.Text.Json) over the site's text channel
/// through the VPN driver, answering the gateway's calls through ControlChannelClientRpcService.
/// </summary>
public class ControlChannelFactory : IControlChannelFactory
{
    private readonly int _apiVersion;
    private readonly string _siteId;
    private readonly string _debugName;
    private readonly ITextMessageCommunicationFactory _vpnCommunicationFactory;
    private readonly IRemedyConsumer _remedyConsumer;
    private readonly ISiteStatusProvider _siteStatusProvider;
    private readonly ITokenProvider _tokenProvider;
    private readonly ClientAppSource _clientAppSource;
    private readonly ISendLogsHandler? _sendLogsHandler;
    /// <summary>
    /// Holds only the text channel of the latest CreateControlChannelClient call.
    /// </summary>
    private ITextMessageCommunication _communication;

    /// <summary>
    /// Without a log package handler, send-logs is answered as not supported.
    /// </summary>
    public ControlChannelFactory(int apiVersion, string siteId, string gatewayName, string debugName,
        ITextMessageCommunicationFactory vpnCommunicationFactory, IRemedyConsumer remedyConsumer,
        ISiteStatusProvider siteStatusProvider, ITokenProvider tokenProvider, ClientAppSource clientAppSource,
        ISendLogsHandler? logPackageHandler)
    {
        _apiVersion = apiVersion;
        _siteId = siteId;
        // For example, debugName "Site" and gatewayName "gw1" give "Site 'gw1'", which is used in
        // every log line of the channel.
        _debugName = $"{debugName} '{gatewayName}'";
        _vpnCommunicationFactory = vpnCommunicationFactory;
        _remedyConsumer = remedyConsumer;
        _siteStatusProvider = siteStatusProvider;
        _tokenProvider = tokenProvider;
        _clientAppSource = clientAppSource;
        _sendLogsHandler = logPackageHandler;
    }

    public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic)
    {
        _communication = _vpnCommunicationFactory.Create(_siteId);
        var rpc = new JsonRpc(new TextMessageJsonRpcHandler(_communication, new SystemTextJsonFormatter()));
        // A fresh events object per channel ties session-removed to the gateway logic passed in,
        // so that logic is the one that reconnects.
        rpc.AddLocalRpcTarget(new ControlChannelClientRpcService(new ControlChannelRemedyEvents(_siteId, _debugName,
            gatewayLogic, _remedyConsumer, _siteStatusProvider, _tokenProvider, _clientAppSource, _sendLogsHandler)));
        var client = new ControlChannelClient(rpc, _apiVersion, _debugName);
        rpc.StartListening();
        return client;
    }

    public void CleanUp()
    {
        _communication?.Dispose();
        // Set to null so that a second CleanUp has nothing left to dispose.
        _communication = null;
    }
}
