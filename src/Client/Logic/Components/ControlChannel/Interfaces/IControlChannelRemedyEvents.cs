using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

/// <summary>
/// Receives what a gateway pushes over the control channel.
/// </summary>
public interface IControlChannelRemedyEvents
{
    void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay);
    Task HandleDisplayMessageAsync(RemedyDisplayMessage remedy);
    Task HandleOtpAsync(RemedyOtp remedy);
    Task HandleEnterPasswordAsync(RemedyEnterPassword remedy);
    Task HandleReasonAsync(RemedyReason remedy);
    void HandleTokenRenewal(TokenRenewal tokenRenewal);
    void HandleTokenRevocation(TokenRevocation tokenRevocation);
    void HandleSessionRemoved(SessionRemoved sessionRemoved);
    void HandleAppUpdate(AppsContract apps);

    /// <summary>
    /// Throws NotImplementedException when this client cannot send logs.
    /// </summary>
    void HandleSendLogs(string id, string hostname);
}
