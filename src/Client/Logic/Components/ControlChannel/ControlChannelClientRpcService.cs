/*
 * Receives the gateway's server-to-client JSON-RPC calls and hands each one to the
 * IControlChannelRemedyEvents receiver as a domain object. Nearly every method takes the raw
 * params as a JsonNode, turns it into a contract with ConvertToContract (which answers a null
 * result with an Invalid Request error), and then calls the matching receiver handler. Remedy
 * prompts arrive either one at a time, with a null group id, or bundled in remedy-actions-one-of,
 * which passes the bundle's group id and display name to each action. SendLogs also turns receiver
 * exceptions into RPC errors sent back to the gateway.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;
using Shared.Utility.Json;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel;

public class ControlChannelClientRpcService
{
    private readonly IControlChannelRemedyEvents _receiver;

    public ControlChannelClientRpcService(IControlChannelRemedyEvents receiver)
    {
        _receiver = receiver;
    }

    /// <summary>
    /// With single-object deserialization, StreamJsonRpc passes the whole params object as this one
    /// JsonNode instead of binding its members to separate parameters.
    /// </summary>
    [JsonRpcMethod("gateway-config-relay", UseSingleObjectParameterDeserialization = true)]
    public void GatewayConfigRelay(JsonNode node)
    {
        GatewayConfigRelayContract contract = ConvertToContract<GatewayConfigRelayContract>(node);
        Log.Debug($"Received gateway config relay with '{contract.Gateways.Count}' gateways");
        _receiver.HandleGatewayConfigRelay(new GatewayConfigRelay(contract.Gateways));
    }

    [JsonRpcMethod("remedy-actions-one-of", UseSingleObjectParameterDeserialization = true)]
    public async Task RemedyActionsOneOfAsync(JsonNode node)
    {
        // Actions are handled in order, and each handler is awaited before the next starts; an
        // action whose type matches no case is skipped without a log entry.
        OneOfContract contract = ConvertToContract<OneOfContract>(node);
        Log.Debug($"Received one-of with groupId: '{contract.GroupId}', actionCount: {contract.Actions.Count}");
        foreach (RemedyContract action in contract.Actions)
        {
            switch (action.Type)
            {
                case "display-message":
                    await _receiver.HandleDisplayMessageAsync(new RemedyDisplayMessage(action.Message, action.ActionIdentifier, contract.GroupId));
                    break;
                case "otp-authentication":
                    // The provider id is parsed into a Guid here, while the reason case uses
                    // Guid.Empty because it has no provider.
                    await _receiver.HandleOtpAsync(new RemedyOtp(action.Message, new RemedyProperties(action.ClaimSuffix, new Guid(action.ProviderId), contract.DisplayName), action.ActionIdentifier, contract.GroupId));
                    break;
                case "password-authentication":
                    await _receiver.HandleEnterPasswordAsync(new RemedyEnterPassword(action.Message, new RemedyProperties(action.ClaimSuffix, action.ProviderId, contract.DisplayName), action.ActionIdentifier, contract.GroupId));
                    break;
                case "reason":
                    await _receiver.HandleReasonAsync(new RemedyReason(action.Message, new RemedyProperties(action.ClaimSuffix, Guid.Empty, contract.DisplayName), action.ActionIdentifier, contract.GroupId));
                    break;
            }
        }
    }

    [JsonRpcMethod("display-message", UseSingleObjectParameterDeserialization = true)]
    public async Task DisplayMessageAsync(JsonNode node)
    {
        DisplayMessageContract contract = ConvertToContract<DisplayMessageContract>(node);
        Log.Debug($"Display Message '{contract.Message}'");
        // A null group id marks a prompt that stands alone rather than one from a one-of set.
        await _receiver.HandleDisplayMessageAsync(new RemedyDisplayMessage(contract.Message, contract.ActionIdentifier, null));
    }

    [JsonRpcMethod("otp-authentication", UseSingleObjectParameterDeserialization = true)]
    public async Task OtpAuthenticationAsync(JsonNode node)
    {
        RemedyContract contract = ConvertToContract<RemedyContract>(node);
        Log.Debug($"On Otp '{contract.ProviderId}'");
        // Unlike the one-of path, the name comes from the action itself through ParseRemedyName
        // rather than from a group display name.
        await _receiver.HandleOtpAsync(new RemedyOtp(contract.Message, new RemedyProperties(contract.ClaimSuffix, new Guid(contract.ProviderId), ParseRemedyName(contract)), contract.ActionIdentifier, null));
    }

    [JsonRpcMethod("password-authentication", UseSingleObjectParameterDeserialization = true)]
    public async Task PasswordAuthenticationAsync(JsonNode node)
    {
        RemedyContract contract = ConvertToContract<RemedyContract>(node);
        Log.Debug($"On EnterPassword '{contract.Message}'");
        await _receiver.HandleEnterPasswordAsync(new RemedyEnterPassword(contract.Message, new RemedyProperties(contract.ClaimSuffix, contract.ProviderId, ParseRemedyName(contract)), contract.ActionIdentifier, null));
    }

    [JsonRpcMethod("reason", UseSingleObjectParameterDeserialization = true)]
    public async Task ReasonAsync(JsonNode node)
    {
        RemedyContract contract = ConvertToContract<RemedyContract>(node);
        Log.Debug($"On Reason '{contract.Message}'");
        await _receiver.HandleReasonAsync(new RemedyReason(contract.Message, new RemedyProperties(contract.ClaimSuffix, Guid.Empty, ParseRemedyName(contract)), contract.ActionIdentifier, null));
    }

    [JsonRpcMethod("token-renewal-notification", UseSingleObjectParameterDeserialization = true)]
    public void TokenRenewalNotification(JsonNode node)
    {
        TokenRenewalNotificationContract contract = ConvertToContract<TokenRenewalNotificationContract>(node);
        Log.Debug($"On Token renewal notification '{contract.Id}'");
        _receiver.HandleTokenRenewal(new TokenRenewal(contract.Id, contract.TimeLeft));
    }

    [JsonRpcMethod("token-revocation", UseSingleObjectParameterDeserialization = true)]
    public void TokenRevocation(JsonNode node)
    {
        TokenRevocationContract contract = ConvertToContract<TokenRevocationContract>(node);
        Log.Debug($"On Token revocation notification '{contract.Id}'");
        _receiver.HandleTokenRevocation(new TokenRevocation(contract.Id, contract.Reason, contract.TimeLeft));
    }

    [JsonRpcMethod("session-removed", UseSingleObjectParameterDeserialization = true)]
    public void SessionRemoved(JsonNode node)
    {
        SessionRemovedContract contract = ConvertToContract<SessionRemovedContract>(node);
        Log.Debug($"On Session removed notification '{contract.Reason}'");
        _receiver.HandleSessionRemoved(new SessionRemoved(contract.Reason));
    }

    /// <summary>
    /// Without single-object deserialization, StreamJsonRpc binds the request's params to apps by
    /// its normal rules before the map is wrapped in an AppsContract.
    /// </summary>
    [JsonRpcMethod("app-update")]
    public void AppUpdate(Dictionary<string, AppContract> apps)
    {
        // The guard avoids serializing the whole map when debug logging is off.
        if (Log.IsDebugEnabled)
        {
            Log.Debug($"On Apps Update notification '{Serializer.ToJson(apps)}'");
        }

        AppsContract contract = new AppsContract()
        {
            Apps = apps
        };
        _receiver.HandleAppUpdate(contract);
    }

    [JsonRpcMethod("send-logs", UseSingleObjectParameterDeserialization = true)]
    public void SendLogs(JsonNode node)
    {
        if (Log.IsDebugEnabled)
        {
            Log.Debug($"On Send Logs notification '{Serializer.ToJson(node)}'");
        }

        SendLogsContract contract = ConvertToContract<SendLogsContract>(node);

        // The specific catch must stay before the general one. A receiver that does not implement
        // log collection is reported with its own error code, separate from the -32000 used for
        // real failures.
        try
        {
            _receiver.HandleSendLogs(contract.Id, contract.Hostname);
        }
        catch (NotImplementedException)
        {
            throw new LocalRpcException("Log collection is not supported on this Client.") { ErrorCode = -33000 };
        }
        catch (Exception e)
        {
            // The full exception is logged locally, while the gateway gets only its message.
            Log.Error("Failed to collect logs. " + e);
            throw new LocalRpcException("Failed to collect logs. " + e.Message) { ErrorCode = -32000 };
        }
    }

    /// <summary>
    /// Example: with Name null and DisplayName "Main", this returns "Main"; a non-empty Name always
    /// wins.
    /// </summary>
    private static string ParseRemedyName(RemedyContract contract)
    {
        if (string.IsNullOrEmpty(contract.Name))
        {
            // Older versions of the gateway sent 'displayName' instead of 'name' in 'remedy-actions' parameter.
            return contract.DisplayName;
        }

        return contract.Name;
    }

    /// <summary>
    /// Throws when deserialization yields null; -32600 is the JSON-RPC 2.0 Invalid Request code, so
    /// the gateway sees the call as malformed. JSON that cannot fit T throws from Deserialize
    /// itself before reaching this check.
    /// </summary>
    private static T ConvertToContract<T>(JsonNode node)
    {
        T result = node.Deserialize<T>();
        if (result != null)
        {
            return result;
        }

        Log.Warn("Failed to convert control channel contract.");
        throw new LocalRpcException("Invalid request") { ErrorCode = -32600 };
    }
}
