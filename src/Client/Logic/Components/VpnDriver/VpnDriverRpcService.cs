// Driver -> client methods (JSON-RPC 2.0, one message per line; params by name or by position):
//   status               {sites: {<siteId>: SiteStatus}, ip4, ip6}   site states and the allocated IPs
//   error                {code: VpnErrorCode, message}
//   log                  {message}
//   send-to              {id, siteId, message}   a gateway's control-channel message for the site
//   send-to-error        {id, siteId}            the site's control channel is lost
//   pause-resume         {pause: bool}
//   network-idle-status  {secondsIdle: uint}
//   hello                (no params)             the client answers with a hello notification
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Vpn;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// The local RPC target for the driver's calls; each forwards to VpnDriverCommunication.
/// </summary>
public class VpnDriverRpcService
{
    private readonly VpnDriverCommunication _owner;

    public VpnDriverRpcService(VpnDriverCommunication owner)
    {
        _owner = owner;
    }

    [JsonRpcMethod("status")]
    public void Status(Dictionary<string, SiteStatus> sites, string ip4, string ip6) => _owner.HandleOnStatusDelegate(sites, ip4, ip6);

    [JsonRpcMethod("error")]
    public void Error(VpnErrorCode code, string message) => _owner.HandleError(code, message);

    [JsonRpcMethod("log")]
    public void Log(string message) => _owner.HandleOnLogDelegate(message);

    [JsonRpcMethod("send-to", UseSingleObjectParameterDeserialization = true)]
    public void SendTo(VpnDriverControlChannelMessageContract contract) => _owner.HandleOnSendToMessage(contract.Id, contract.SiteId, contract.Message);

    [JsonRpcMethod("send-to-error", UseSingleObjectParameterDeserialization = true)]
    public void SendToError(VpnDriverControlChannelMessageContract contract) => _owner.HandleOnSendToError(contract.Id, contract.SiteId);

    [JsonRpcMethod("pause-resume")]
    public void PauseResume(bool pause) => _owner.HandlePauseResume(pause);

    [JsonRpcMethod("network-idle-status")]
    public void NetworkIdleStatus(uint secondsIdle) => _owner.HandleNetworkIdleStatus(secondsIdle);

    [JsonRpcMethod("hello")]
    public void Hello() => _owner.HandleHello();
}
