/*
 * Sends login, token-update and unreachable-site requests to the gateway over a StreamJsonRpc
 * connection. BeginRequest returns a ControlChannelRequestHandler at once and fills it in when the
 * reply arrives. BeginLogin and BeginUpdateTokens store the claims and entitlement token ids, so
 * that error codes mapped later by ConvertFromErrorCode can name the token the gateway rejected.
 * Connection starts as Connected and becomes Disconnected when the RPC connection raises
 * Disconnected or when the client is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel;

public class ControlChannelClient : IControlChannelClient, IDisposable
{
    private readonly JsonRpc _rpc;
    private readonly int _apiVersion;
    private readonly string _debugName;

    /// <summary>
    /// Ids of the last tokens sent. They are read when a later error must name the rejected token,
    /// and an update that omits a token leaves its id unchanged.
    /// </summary>
    private string _claimsTokenId;
    private string _entitlementTokenId;

    public ControlChannelClient(JsonRpc rpc, int apiVersion, string debugName)
    {
        Connection = Connection.Connected;
        _apiVersion = apiVersion;
        _debugName = debugName;
        _rpc = rpc;
        _rpc.Disconnected += HandleDisconnect;
    }

    public Connection Connection { get; private set; }

    public void Dispose()
    {
        // Unsubscribing before disposing keeps the Disconnected event from reaching
        // HandleDisconnect; the direct call with null arguments then marks the client disconnected
        // without logging a reason.
        _rpc.Disconnected -= HandleDisconnect;
        _rpc.Dispose();
        HandleDisconnect(null, null);
    }

    public IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken)
    {
        Log.Debug(_debugName.CreateCallerLog($"Begin login request with '{claimsToken.Info.TokenId}'."));

        // Stored before the request is sent, so a failure reported for this login maps to these
        // token ids.
        _claimsTokenId = claimsToken.Info.TokenId;
        _entitlementTokenId = entitlementToken.TokenInfo.TokenId;

        AuthTokenContract authTokens = new()
        {
            ClaimsToken = claimsToken.Token,
            UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
            EntitlementToken = entitlementToken.Raw
        };

        return BeginRequest<bool>("login", authTokens);
    }

    public IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken)
    {
        Log.Debug(_debugName.CreateCallerLog("Begin update-tokens request."));

        // A null token leaves the stored id as it was and is sent as a null field, so only the
        // tokens given are replaced.
        if (claimsToken != null)
        {
            _claimsTokenId = claimsToken.Info.TokenId;
        }

        if (entitlementToken != null)
        {
            _entitlementTokenId = entitlementToken.TokenInfo.TokenId;
        }

        AuthTokenContract authTokens = new()
        {
            ClaimsToken = claimsToken?.Token,
            UntrustedClaimsToken = deviceClaimsToken == null
                ? null
                : TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
            EntitlementToken = entitlementToken?.Raw
        };

        return BeginRequest<bool>("update-tokens", authTokens);
    }

    public void BeginSendUnreachableSites(IEnumerable<string> siteNames)
    {
        Log.Debug(_debugName.CreateCallerLog("Begin send unreachable sites request."));

        UnreachableSitesContract message = new()
        {
            Sites = siteNames
        };

        // The handler is dropped here, so the outcome of this request is only logged.
        BeginRequest<bool>("unreachable-sites", message);
    }

    /// <summary>
    /// Stamps the API version on the contract, starts the call without awaiting it and returns the
    /// handler at once; the continuation later reports the outcome through the handler's result
    /// callback. Whatever T the reply has, the callback always gets an
    /// AsyncRequestResult&lt;bool&gt;, which is true only when the call neither faulted nor was
    /// canceled.
    /// </summary>
    private ControlChannelRequestHandler BeginRequest<T>(string method, IGatewayContract data)
    {
        data.Version = _apiVersion;
        ControlChannelRequestHandler handler = new(_debugName);

        // The timeout source lives until the call ends, so the timeout can cancel it.
        CancellationTokenSource cancel = CommunicationHelper.GetTimeoutTokenSource();
        // The continuation runs on the default scheduler with no cancellation token, so it runs
        // for every outcome and does not depend on the caller's context.
        _rpc.InvokeWithParameterObjectAsync<T>(method, data, cancel.Token).ContinueWith(task =>
        {
            cancel.Dispose();
            Log.Debug(_debugName.CreateCallerLog($"Request '{method}' completed."));

            if (task.IsFaulted)
            {
                // Faults arrive wrapped in an AggregateException, and its first inner exception is
                // the one ConvertFromErrorCode can match.
                Exception exception = task.Exception.InnerException ?? task.Exception;
                handler.CreateResultCallback()(new AsyncRequestResult<bool>(false, ConvertFromErrorCode(exception)), method);
            }
            else if (task.IsCanceled)
            {
                // A canceled call, for instance when the timeout fires, is reported as an
                // IOException, the same as a lost connection.
                handler.CreateResultCallback()(new AsyncRequestResult<bool>(false, new IOException()), method);
            }
            else
            {
                handler.CreateResultCallback()(new AsyncRequestResult<bool>(true, null), method);
            }
        }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);

        return handler;
    }

    /// <summary>
    /// Maps RPC failures by their numeric error code. A lost connection becomes an IOException, and
    /// any other exception type maps to null, so the failed result then carries no exception.
    /// </summary>
    private Exception ConvertFromErrorCode(Exception e)
    {
        return e switch
        {
            RpcException rpc => ConvertFromErrorCode((ControlChannelErrorCodes)rpc.RpcError.Code, rpc),
            RemoteInvocationException ex => ConvertFromErrorCode((ControlChannelErrorCodes)ex.ErrorCode, ex),
            ConnectionLostException ex => new IOException(),
            _ => null
        };
    }

    /// <summary>
    /// Example: a RemoteInvocationException with code 5 becomes ClaimsTokenExpired and yields a
    /// NewClaimsTokenRequiredException carrying the claims token id stored by the last login or
    /// update. InvalidMessage and codes outside the enum fall to the default branch.
    /// </summary>
    private Exception ConvertFromErrorCode(ControlChannelErrorCodes code, Exception e)
    {
        switch (code)
        {
            case ControlChannelErrorCodes.NoSession:
                return new SessionNotFoundException();
            case ControlChannelErrorCodes.ClaimsTokenInvalid:
                return new ClaimsTokenInvalidException(code.ToString(), e, _claimsTokenId);
            case ControlChannelErrorCodes.ClaimsTokenExpired:
            case ControlChannelErrorCodes.ClaimsTokenRevoked:
                return new NewClaimsTokenRequiredException(code.ToString(), e, _claimsTokenId);
            case ControlChannelErrorCodes.EntitlementTokenInvalid:
            case ControlChannelErrorCodes.EntitlementTokenExpired:
            case ControlChannelErrorCodes.EntitlementTokenRevoked:
                return new NewEntitlementTokenRequiredException(code.ToString(), e, _entitlementTokenId);
            case ControlChannelErrorCodes.UntrustedClaimsTokenInvalid:
                Log.Warn(_debugName.CreateCallerLog("Gateway did not accept the device claims."));
                return new InvalidDeviceClaimsException(code.ToString(), e);

            case ControlChannelErrorCodes.ServerError:
                return new OperationFailedException(_debugName.CreateCallerLog($"Internal Server Error on gateway. {e.Message}."), e);
            default:
                return new OperationFailedException(_debugName.CreateCallerLog($"Something is not right. {e.Message}."), e);
        }
    }

    private void HandleDisconnect(object sender, JsonRpcDisconnectedEventArgs args)
    {
        Log.Debug(_debugName.CreateCallerLog("Control channel is disconnected."));
        if (args != null)
        {
            string message = $"Lost JSON-RPC connection: '{args.Description}' ('{args.Reason}')";
            if (args.Reason == DisconnectedReason.StreamError)
            {
                Log.Debug(message);
            }
            else
            {
                Log.Warn(message);
            }
        }

        // Nothing in this class sets Connection back to Connected, so the client stays
        // disconnected once this runs.
        Connection = Connection.Disconnected;
    }

    /// <summary>
    /// Numeric codes the gateway puts in RPC errors. The values are cast straight from the received
    /// integer, so they must match the gateway's numbering.
    /// </summary>
    private enum ControlChannelErrorCodes
    {
        NoSession = 0, // Logout or session-expired
        ServerError = 1, // Something wrong in the server side of things.
        InvalidMessage = 2, // Internal invalid message
        ClaimsTokenInvalid = 3,
        EntitlementTokenInvalid = 4,
        ClaimsTokenExpired = 5,
        EntitlementTokenExpired = 6,
        EntitlementTokenRevoked = 7,
        ClaimsTokenRevoked = 8,
        UntrustedClaimsTokenInvalid = 9,
    }
}
