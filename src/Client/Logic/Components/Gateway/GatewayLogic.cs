/*
 * Drives one gateway's control-channel session from a periodic Process call. It opens a channel
 * through the factory, logs in with the claims, device-claims and site entitlement tokens, and
 * sends later token changes as update-tokens requests. Once the tokens are settled it forwards
 * unreachable-site lists. Token events from the provider and the device consumer only set flags
 * and the pending action; the requests themselves are begun and polled on later passes, so one
 * request can span several passes until its result is collected. The reconnect timer gates every
 * pass, and each exception caught during a pass becomes a timer change, a token refresh or a fresh
 * login. Dispose detaches the event handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway
{
    public class GatewayLogic : IGatewayLogic
    {
        private IControlChannelClient _controlChannelClient;
        private readonly object _controlChannelDisposeLock = new();
        private IControlChannelRequestHandler _loginRequestHandler;
        private IControlChannelRequestHandler _updateTokensRequestHandler;
        /// <summary>
        /// Set after a claims-token refresh was requested following a rejection. While it is true
        /// the login step is skipped. Only HandleClaimsTokenUpdated, the SessionNotFound path or
        /// CleanUp clear it.
        /// </summary>
        private bool _waitingClaimsTokenUpdate;
        /// <summary>
        /// The next request the session needs. It starts at Login so the first connected pass logs
        /// in. New tokens never downgrade Login to Update, and unreachable sites are only sent
        /// while it is Nothing.
        /// </summary>
        private TokenActions _tokenAction = TokenActions.Login;

        /// <summary>
        /// True when a token event fired after the current login or update request was begun. The
        /// Create*Request methods clear it just before starting a request, and ProcessApis uses it
        /// to follow up with another update.
        /// </summary>
        private bool _hasIncomingTokenDuringRequest;
        /// <summary>
        /// Records that one claims-token refresh was already tried. A second
        /// ClaimsTokenInvalidException before the next successful login stops retrying.
        /// </summary>
        private bool _invalidClaimsTokenDetected;
        
        /// <summary>
        /// The latest site list waiting to be sent. Null means nothing is pending, while an empty
        /// list is sent without the delay.
        /// </summary>
        private IEnumerable<string> _pendingUnreachableSites;
        private readonly ITokenProvider _tokenProvider;
        private readonly IDeviceClaimsTokenConsumer _deviceTokenConsumer;
        private readonly IControlChannelFactory _controlChannelFactory;
        private readonly RetryTimer _reconnectRetryTimer;
        private readonly RetryTimer _unreachableSiteTimer;
        private readonly string _siteId;
        private readonly string _debugName;
        public bool IsConnected { get; private set; }
        /// <summary>
        /// Example: connected, action Nothing and no pending sites gives false; a new entitlement
        /// token sets Update and makes it true.
        /// </summary>
        public bool NeedsUpdate => !IsConnected || _tokenAction != TokenActions.Nothing || _pendingUnreachableSites != null;
        public string GatewayName { get; }

        public GatewayLogic(string siteId, string gatewayName, string debugName, IControlChannelFactory controlChannelFactory,
            ITokenProvider tokenProvider, IDeviceClaimsTokenConsumer deviceTokenConsumer, RetryTimer increasingRetryTimer, RetryTimer unreachableSiteTimer)
        {
            _siteId = siteId;
            GatewayName = gatewayName;
            _debugName = debugName;
            _tokenProvider = tokenProvider;
            _controlChannelFactory = controlChannelFactory;
            _reconnectRetryTimer = increasingRetryTimer;
            _unreachableSiteTimer = unreachableSiteTimer;
            // Subscriptions made here are removed only in CleanUp; until Dispose runs, the
            // providers keep this instance reachable and its handlers keep firing.
            _tokenProvider.OnClaimsTokenUpdated += HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
            _deviceTokenConsumer = deviceTokenConsumer;
            _deviceTokenConsumer.DeviceClaimsUpdated += HandleDeviceClaimsTokenUpdated;
        }

        /// <summary>
        /// Only the reconnect timer changes. Process restarts that timer only after HasTimedOut
        /// returns true, so a behavior set here holds until then.
        /// </summary>
        private void ChangeTimeoutBehavior(RetryTimer.Behavior behavior)
        {
            _reconnectRetryTimer.TimeoutBehavior = behavior;
        }
        
        /// <summary>
        /// Only schedules a new login on the existing channel for the next pass. The channel is not
        /// disposed, and a pending claims-token wait still blocks the login.
        /// </summary>
        public void ForceReconnect()
        {
            _tokenAction = TokenActions.Login;
        }

        public void NotifySitesUnreachableUpdated(IEnumerable<string> siteNames)
        {
            // Replaces any list not yet sent.
            _pendingUnreachableSites = siteNames;
            
            // The buffer is added only while the delay is already running; an inactive timer is
            // started by ProcessApis once the token action is Nothing.
            if (_unreachableSiteTimer.TimeoutBehavior == RetryTimer.Behavior.Normal)
            {
                _unreachableSiteTimer.AddTimeoutBuffer((TimePassed)3.0); // Add a little time to wait to allow entitlement token to be received by server.
            }
        }
        
        /// <summary>
        /// Common reaction to every accepted token event.
        /// </summary>
        private void NewTokenArrived()
        {
            _hasIncomingTokenDuringRequest = true;
            _updateTokensRequestHandler = null; // Ensures the sub-sequent update tokens request uses the latest data available.
            // A pending Login already sends all current tokens, so it is kept rather than replaced
            // by Update.
            if (_tokenAction != TokenActions.Login)
            {
                _tokenAction = TokenActions.Update;
            }
        }

        /// <summary>
        /// Null data is ignored. Besides scheduling an update, clearing _waitingClaimsTokenUpdate
        /// releases a login that Process held back after asking for a refreshed claims token.
        /// </summary>
        private void HandleClaimsTokenUpdated(AuthenticationData authenticationData)
        {
            if (authenticationData == null)
            {
                return;
            }
            Log.Debug(_debugName.CreateCallerLog($"New claims token [{authenticationData.ClaimsToken.Info.TokenId}] supplied. Will send it."));
            NewTokenArrived();
            _waitingClaimsTokenUpdate = false;
        }

        /// <summary>
        /// Runs synchronously and always returns a completed task.
        /// </summary>
        private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
        {
            if (_tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                return Task.CompletedTask; // will wait for claims token to trigger a login
            }

            Log.Debug(_debugName.CreateCallerLog($"New entitlement token supplied. Will send it."));
            NewTokenArrived();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Device claims are only forwarded once entitlement tokens are usable. Ignored updates are
        /// not queued; the latest device claims are read again when the next login or update
        /// request is built.
        /// </summary>
        private void HandleDeviceClaimsTokenUpdated(DeviceClaimsToken deviceClaimsToken)
        {
            if (deviceClaimsToken == null || _tokenProvider.EntitlementTokensValidity is TokenValidity.NotInitialized or TokenValidity.Expired)
            {
                Log.Debug(_debugName.CreateCallerLog($"Not updating device claims because tokens are not valid yet."));
                return;
            }
            Log.Debug(_debugName.CreateCallerLog($"New device claims supplied. Will send it."));
            NewTokenArrived();
        }

        public void Dispose()
        {
            CleanUp();
        }

        private void CleanUp()
        {
            DisposeControlChannel();
            _tokenProvider.OnClaimsTokenUpdated -= HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
            _deviceTokenConsumer.DeviceClaimsUpdated -= HandleDeviceClaimsTokenUpdated;
            _waitingClaimsTokenUpdate = false;
            _tokenAction = TokenActions.Nothing;
        }

        /// <summary>
        /// The lock serialises disposal between callers, so the channel is disposed and nulled
        /// once. The handlers are cleared first because they belong to the old channel.
        /// </summary>
        private void DisposeControlChannel()
        {
            lock (_controlChannelDisposeLock)
            {
                _loginRequestHandler = null; // Clean up even if channel is null.
                _updateTokensRequestHandler = null;
                if (_controlChannelClient == null)
                {
                    return;
                }
                Log.Debug(_debugName.CreateCallerLog($"Disposing control channel client"));
                _controlChannelFactory.CleanUp();
                _controlChannelClient.Dispose();
                _controlChannelClient = null;
            }
        }

        /// <summary>
        /// The timer is restarted as Normal before the work, so a Failed result or a caught
        /// exception leaves it running and the next attempt waits for its timeout; any other result
        /// resets it. IsConnected is set only for Success with a Connected channel, and every
        /// failed or caught path ends with IsConnected false. Exceptions of other types propagate
        /// to the caller.
        /// </summary>
        public void Process(Time currentTime)
        {
            if (!_reconnectRetryTimer.HasTimedOut(currentTime))
            {
                return;
            }
            try
            {
                _reconnectRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
                var result = ProcessInternal(currentTime);
                if (result != ProcessResult.Failed)
                {
                    _reconnectRetryTimer.Reset();
                    if (result == ProcessResult.Success && _controlChannelClient?.Connection == Connection.Connected)
                    {
                        IsConnected = true;
                    }
                    return;
                }
            }
            catch (ClaimsTokenInvalidException ex)
            {
                Log.Warn(_debugName.CreateCallerLog($"Could not process the claims token. Reason: {ex.Message}."));
                if (_invalidClaimsTokenDetected) // We give refreshing claims token a try only once.
                {
                    // A second invalid claims token in a row parks the reconnect timer in
                    // ForceNeverTimeout, gating all later passes behind it.
                    ChangeTimeoutBehavior(RetryTimer.Behavior.ForceNeverTimeout);
                }
                else
                {
                    _invalidClaimsTokenDetected = true;
                    Log.Warn(_debugName.CreateCallerLog($"Will try to refresh claims token once."));
                    // If the provider refuses the refresh, the action stays as it was and a later
                    // timed-out pass builds a fresh request with the current token.
                    if (_tokenProvider.RefreshClaimsToken(ex.TokenId)) 
                    {
                        _tokenAction = TokenActions.Login;
                        // The login now waits until HandleClaimsTokenUpdated delivers the
                        // refreshed token.
                        _waitingClaimsTokenUpdate = true;
                    }
                }
            }
            catch (NewClaimsTokenRequiredException ex)
            {
                Log.Warn(_debugName.CreateCallerLog($"Rejected the claims token. Reason: {ex.Message}. Will try to refresh."));
                // Unlike the IOException path, this path resets the reconnect timer.
                _reconnectRetryTimer.Reset();
                // Hands the rejected token id to the provider with 0. Only when it returns true is
                // a login scheduled and held until a new claims token arrives.
                if (_tokenProvider.UpdateTokenId(ex.TokenId, 0))
                {
                    _tokenAction = TokenActions.Login;
                    _waitingClaimsTokenUpdate = true;
                }
            }
            catch (NewEntitlementTokenRequiredException ex)
            {
                Log.Warn(_debugName.CreateCallerLog($"Rejected the entitlement token. Reason: '{ex.Message}."));
                _reconnectRetryTimer.Reset();
                _tokenProvider.UpdateTokenId(ex.TokenId, 0); // Rises the OnEntitlementToken... that triggers an update-tokens 
            }
            catch (ApiVersionIncompatibleException ex)
            {
                Log.Error(_debugName.CreateCallerLog($"Incompatible API version '{ex.Message}'."));
                // Not retried: the reconnect timer is parked in ForceNeverTimeout.
                ChangeTimeoutBehavior(RetryTimer.Behavior.ForceNeverTimeout);
            }
            catch (SessionNotFoundException)
            {
                Log.Warn(_debugName.CreateCallerLog($"Session not found."));
                _reconnectRetryTimer.Reset();
                // A fresh login is scheduled on the existing channel with the current claims
                // token, without waiting for a new one.
                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = false;
            }
            catch (IOException ex)
            {
                // The timer is left as restarted above, so the retry follows the normal timeout.
                Log.Warn(_debugName.CreateCallerLog($"Connection/request failed. Reason: '{ex.Message}'."));
            }
            catch(Exception ex) when (ex is InvalidDeviceClaimsException or OperationFailedException)
            {
                Log.Error(_debugName.CreateCallerLog($"Connection to failed due to '{ex.Message}'."));
            }
            // Note dispose will be done on reconnect-timeouts. Otherwise we risk double-disposal by two lingering ProcessInternal threads.
            IsConnected = false;
        }

        /// <summary>
        /// Returns Failed without touching the channel while either kind of token is expired, so
        /// nothing is sent until the provider reports valid tokens again.
        /// </summary>
        private ProcessResult ProcessInternal(Time currentTime)
        {
            // Note: time-outs will be handled in first call to HandleLoginRequest or HandleUpdateTokensRequest.
            if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expired ||
                _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                return ProcessResult.Failed;
            }

            // A Disconnected channel is dropped here and replaced in the same pass.
            if (_controlChannelClient?.Connection == Connection.Disconnected)
            {
                Log.Warn(_debugName.CreateCallerLog($"Gateway connection is lost. Will reconnect."));
                DisposeControlChannel();
            }

            if (_controlChannelClient == null)
            {
                Log.Info(_debugName.CreateCallerLog($"Creating a new connection."));
                try
                {
                    _controlChannelClient = _controlChannelFactory.CreateControlChannelClient(this);
                }
                catch (IOException ex)
                {
                    Log.Error(_debugName.CreateCallerLog($"Connection problem with reason: {ex.Message}."));
                    return ProcessResult.Failed;
                }
                // A new channel has no session, so stale handlers are cleared and a full login is
                // forced whatever the previous action was.
                _loginRequestHandler = null;
                _updateTokensRequestHandler = null;
                _tokenAction = TokenActions.Login;
            }
            return ProcessApis(currentTime);
        }
        
        private bool ControlChannelConnected()
        {
            return _controlChannelClient is {Connection: Connection.Connected};
        }

        /// <summary>
        /// Runs at most a login step, then an update step, then the unreachable-sites step in one
        /// pass, and each step may end the pass early. Continue means a request is in flight or
        /// needs a follow-up, and Aborted means nothing was sent. Example: a login succeeds while
        /// an entitlement event arrived during it, so _tokenAction becomes Update and an
        /// update-tokens request starts in the same pass, returning Continue until its result is
        /// collected.
        /// </summary>
        private ProcessResult ProcessApis(Time currentTime)
        {
            // A channel that is not yet connected counts as Success, so the retry timer is reset
            // but IsConnected is not set.
            if (!ControlChannelConnected())
            {
                return ProcessResult.Success;
            }

            // Skipped while waiting for a refreshed claims token; the action stays Login.
            if (_tokenAction == TokenActions.Login && !_waitingClaimsTokenUpdate)
            {
                var result = HandleLoginRequest(_controlChannelClient);
                // Aborted, from an expired entitlement token, skips the logging and goes straight
                // to the follow-up check; Continue and Failed return here.
                if (result != ProcessResult.Aborted)
                {
                    if (result == ProcessResult.Failed)
                    {
                        Log.Info(_debugName.CreateCallerLog($"Rejected the login request."));
                    }
                    if (result != ProcessResult.Success)
                    {
                        return result;
                    }
                    Log.Info(_debugName.CreateCallerLog($"Successfully logged in."));
                    _invalidClaimsTokenDetected = false; // Only a login restores the single claims-token refresh allowance.
                    // Notes: PostSend of entitlement token not needed since it was sent with the login request.
                }

                // Reached after Success or Aborted. A token event since the request began needs an
                // update; otherwise the session is current.
                if (!_hasIncomingTokenDuringRequest)
                {
                    _tokenAction = TokenActions.Nothing;
                    return result;
                }
                // Falls through so the update is begun in this same pass.
                _tokenAction = TokenActions.Update;
            }

            if (_tokenAction == TokenActions.Update)
            {
                var result = HandleUpdateTokensRequest(_controlChannelClient);
                if (result != ProcessResult.Aborted)
                {
                    if (result == ProcessResult.Failed)
                    {
                        Log.Info(_debugName.CreateCallerLog($"Rejected the update-tokens request."));
                    }
                    if (result != ProcessResult.Success)
                    {
                        return result;
                    }
                    Log.Info(_debugName.CreateCallerLog($"Successfully updated tokens."));
                    // Tokens arrived while the update was in flight and NewTokenArrived already
                    // dropped the handler, so the action stays Update and the next pass sends a
                    // new request.
                    if (_hasIncomingTokenDuringRequest)
                    {
                        return ProcessResult.Continue;
                    }
                }
                // Also reached on Aborted, when no token at all was available to send.
                _tokenAction = TokenActions.Nothing;
            }

            if (_pendingUnreachableSites != null && _tokenAction == TokenActions.Nothing)
            {
                // Example: a non-empty list with an inactive timer starts the delay and returns,
                // and later passes return until it times out, then the list is sent. An empty list
                // skips the delay and is sent at once.
                if (_pendingUnreachableSites.Any())
                {
                    if (_unreachableSiteTimer.TimeoutBehavior == RetryTimer.Behavior.Inactive)
                    {
                        _unreachableSiteTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
                        return ProcessResult.Success;
                    }

                    if (!_unreachableSiteTimer.HasTimedOut(currentTime))
                    {
                        return ProcessResult.Success;
                    }   
                }
                
                Log.Debug(_debugName.CreateCallerLog($"Sending unreachable sites {_pendingUnreachableSites.ToQuotedArrayString()}."));
                // No handler is kept for this send, so its result is not checked here.
                _controlChannelClient.BeginSendUnreachableSites(_pendingUnreachableSites);
                _pendingUnreachableSites = null;
                _unreachableSiteTimer.Reset();
            }

            return ProcessResult.Success;
        }
        
        private enum TokenActions
        {
            Nothing,
            Login,
            Update
        }

        /// <summary>
        /// Returns Aborted when the site's entitlement token has expired, and Continue while there
        /// is no claims token or the request is in flight. Once its result is collected it returns
        /// Failed or Success.
        /// </summary>
        private ProcessResult HandleLoginRequest(IControlChannelClient controlChannelClient)
        {
            // Sanity!
            var tokenInfo = _tokenProvider.GetEntitlementToken(_siteId)?.TokenInfo;
            var expirationTime = tokenInfo?.ExpirationTime;
            // Lifted comparison: with no entitlement token, expirationTime is null and the check
            // is false, so the login proceeds without one.
            if (expirationTime < DateTime.Now)
            {
                Log.Warn(_debugName.CreateCallerLog($"Entitlement Token has expired. Will renew."));
                _reconnectRetryTimer.Reset();
                // Hands the expired token id to the provider with 0; the login is tried again on a
                // later pass.
                _tokenProvider.UpdateTokenId(tokenInfo.Value.TokenId, 0);
                return ProcessResult.Aborted;
            }
            if (_loginRequestHandler == null)
            {
                _loginRequestHandler = CreateLoginRequest(controlChannelClient);
            }
            // No claims token yet: nothing was sent, so the next pass tries again.
            if (_loginRequestHandler == null)
            {
                return ProcessResult.Continue;
            }
            if (!_loginRequestHandler.ResultCollected())
            {
                return ProcessResult.Continue;
            }

            var loginRequestHandler = _loginRequestHandler;
            _loginRequestHandler = null; // Ensures next call is to create a new request even if this throws.
            if (!loginRequestHandler.GetResult())
            {
                return ProcessResult.Failed;
            }
            return ProcessResult.Success;
        }
        
        /// <summary>
        /// Returns null without a claims token. The device claims and entitlement token may be null
        /// and are passed as they are.
        /// </summary>
        private IControlChannelRequestHandler CreateLoginRequest(IControlChannelClient controlChannelClient)
        {
            var claimsToken = _tokenProvider.ClaimsToken;
            var deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
            var entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);

            if (claimsToken == null)
            {
                _loginRequestHandler = null;
                return null;
            }

            Log.Info(_debugName.CreateCallerLog($"Logging in."));
            // Cleared right before sending, so only events after this point count as newer than
            // the request.
            _hasIncomingTokenDuringRequest = false;
            return controlChannelClient.BeginLogin(claimsToken, deviceClaimsToken, entitlementToken);
        }
        
        /// <summary>
        /// Returns Aborted when no token of any kind can be sent; otherwise it follows the same
        /// Continue, Failed and Success pattern as the login.
        /// </summary>
        private ProcessResult HandleUpdateTokensRequest(IControlChannelClient controlChannelClient)
        {
            if (_updateTokensRequestHandler == null)
            {
                _updateTokensRequestHandler = CreateTokenUpdateRequest(controlChannelClient);
            }

            if (_updateTokensRequestHandler == null)
            {
                return ProcessResult.Aborted;
            }

            if (!_updateTokensRequestHandler.ResultCollected())
            {
                return ProcessResult.Continue;
            }

            var updateTokensRequestHandler = _updateTokensRequestHandler;
            _updateTokensRequestHandler = null; // Ensures next call is to create a new request even if this throws.
            if (!updateTokensRequestHandler.GetResult())
            {
                return ProcessResult.Failed;
            }
            return ProcessResult.Success;
        }

        /// <summary>
        /// Expired claims or entitlement tokens are replaced by null, so the update carries only
        /// tokens that are still usable. Returns null when none remain.
        /// </summary>
        private IControlChannelRequestHandler CreateTokenUpdateRequest(IControlChannelClient controlChannelClient)
        {
            var claimsToken = _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired ? _tokenProvider.ClaimsToken : null;
            var deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
            var entitlementToken = _tokenProvider.EntitlementTokensValidity != TokenValidity.Expired ? _tokenProvider.GetEntitlementToken(_siteId) : null;

            if (claimsToken == null && deviceClaimsToken == null && entitlementToken == null)
            {
                _updateTokensRequestHandler = null;
                return null;
            }

            Log.Info(_debugName.CreateCallerLog($"Updating tokens."));
            _hasIncomingTokenDuringRequest = false;
            return controlChannelClient.BeginUpdateTokens(claimsToken, deviceClaimsToken, entitlementToken);
        }
    }
}
