/*
 * Wraps a VpnRpc link to the VPN driver. Outgoing calls go through SendRequest, which waits for a
 * reply, or SendNotification, which does not. The public Handle* methods log incoming driver
 * updates and raise them again as events. IO, cancellation and aggregate failures on a call mark
 * the link Disconnected and are rethrown as IOException, so callers see one exception type for a
 * lost driver. When shim_mum_enable reports OK at construction, a deploy adds a mapping for the
 * first site's allocated IPv4 address, and disconnect, undeploy or close removes it.
 */
using Shared.Service.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using Shared.Ssl;
using Shared.Utility.Json;
using StreamJsonRpc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverCommunication
    {
        
        /// <summary>
        /// Set only when shim_mum_enable returns OK; while false, MumAddMapping and
        /// MumRemoveMapping do nothing.
        /// </summary>
        private readonly bool _isMultiClient = false;
        private readonly VpnRpc _rpc;

        public event ErrorDelegate OnError;
        public event SiteStatusChangedDelegate OnSiteStatusChanged;
        public event CommunicationStatusChangedDelegate OnStatusChanged;
        public event ControlChannelMessageReceivedDelegate OnSendToMessageReceived;
        public event ControlChannelErrorReceivedDelegate OnSendToErrorReceived;
        public event PauseOrResumeDelegate OnPauseOrResumeReceived;
        public event NetworkIdleStatusDelegate OnNetworkIdleStatusReceived;
        public delegate void PauseOrResumeDelegate(bool pause);
        public delegate void NetworkIdleStatusDelegate(uint secondsIdle);
        
        public VpnDriverCommunication(ITextCommunicationFactory vpnDriverCommunicationFactory)
        {
            // The RPC service gets a reference to this object, so it is created first; VpnRpc then
            // wraps it together with the transport factory.
            var rpcService = new VpnDriverRpcService(this);
            _rpc = new VpnRpc(rpcService, vpnDriverCommunicationFactory);
            // A drop reported by VpnRpc takes the same path as a local failure: status
            // Disconnected and mapping removed.
            _rpc.OnDisconnected += HandleDisconnect;

            // NO_DLL is the quiet case with no logging; any other non-OK result is only logged as
            // a warning and leaves multi-client mode off.
            var mumResult = SslWrapper.shim_mum_enable();
            if (mumResult == SslWrapper.ShimMumResult.OK)
            {
                _isMultiClient = true;
                Log.Info("Multi-user mode enabled");
            }
            else if (mumResult != SslWrapper.ShimMumResult.NO_DLL)
            {
                Log.Warn($"Multi-user install found, but filter failed to load, error={mumResult}");
            }
        }

        /// <summary>
        ///  Pauses or resumes monitoring driver activity.  If pausing, the driver will close
        ///  existing tunnels and block new connections from being opened.
        /// </summary>
        /// <param name="pause"></param>
        public void HandlePauseResume(bool pause)
        {
            var updateStr = pause ? "Pause" : "Resume";
            Log.Info($"'{updateStr}' received from the driver.");
            
            OnPauseOrResumeReceived?.Invoke(pause);
        }

        /// <summary>
        /// Indicates that the network has been idle for a given number of seconds.
        /// </summary>
        public void HandleNetworkIdleStatus(uint secondsIdle)
        {
            Log.Debug($"Network being idle for {secondsIdle} seconds received from the driver.");

            OnNetworkIdleStatusReceived?.Invoke(secondsIdle);
        }

        public void Connect()
        {
            _rpc.Connect();
            // Connected is raised as soon as _rpc.Connect returns. If the hello then fails,
            // SendNotification raises Disconnected and HandleHello only logs it, so listeners see
            // Connected followed by Disconnected.
            SetStatus(VpnDriverCommunicationStatus.Connected);
            HandleHello();
        }

        private void MumRemoveMapping()
        {
            if (_isMultiClient)
            {
                Log.Info("Removing multi-user mapping");
                SslWrapper.shim_mum_remove_mapping();
            }
        }

        private void MumAddMapping(string ip)
        {
            if (_isMultiClient && ip != null)
            {
                Log.Info("Adding multi-user mapping for " + ip);
                SslWrapper.shim_mum_add_mapping(ip);
            }
        }

        /// <summary>
        /// HandleDisconnect raises Disconnected and removes the mapping before the transport is
        /// closed; the last MumRemoveMapping runs after the close.
        /// </summary>
        public void Close()
        {
            HandleDisconnect();
            _rpc.Close();
            MumRemoveMapping();
        }

        public void Deploy(SiteConfig siteConfig)
        {
            Log.Trace("deploy");
            SendRequest("deploy", siteConfig);
            // Runs only if the deploy request returned without throwing. It reads the first site's
            // AllocatedIpv4, so SiteConfig.Sites needs at least one entry; a null address skips
            // the mapping.
            MumAddMapping(siteConfig.Sites[0].AllocatedIpv4);
        }

        public void UnDeploy()
        {
            Log.Trace("undeploy");
            // We don't care about any response from VPND when we exit normally. The reason
            // is that we rebinding times on all cores won't be complete for up to a second.
            // So we should not block the UI thread while doing so.
            SendNotification("undeploy", null);
            MumRemoveMapping();
        }

        public void Disconnect(DisconnectedGateway disconnectedGateway)
        {
            Log.Trace("disconnect");
            SendNotification("disconnect", disconnectedGateway);
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            Log.Trace("setloglevel");
            var level = logLevel.ToString();
            // The driver answers with an int where 0 means success; any other value raises
            // OperationFailedException.
            var result = SendRequest<int>("setloglevel", level);
            if (result != 0) throw new OperationFailedException("Couldn't set loglevel");
        }

        public void LogExtraInfo()
        {
            Log.Trace("log-extra-info");
            try
            {
                // Note that we don't do SendNotification since its the remote side that logs
                // the extra information, so we need to know it has finished to have the log
                // message before we log our own message.
                SendRequest("log-extra-info", null, 1000);
            }
            catch (Exception)
            {
                // Any failure, including the IOException raised after a lost link, is only logged,
                // so the caller continues; the request waits at most 1000 ms.
                Log.Warn("Failed to request logging of extra information.");
            }
        }

        private void HandleDisconnect()
        {
            SetStatus(VpnDriverCommunicationStatus.Disconnected);
            MumRemoveMapping();
        }

        private void SetStatus(VpnDriverCommunicationStatus status)
        {
            NotifyOnStatusChanged(status);
        }

        /// <summary>
        /// Failures that mean the link is gone set status to Disconnected and are rethrown as
        /// IOException carrying only the original message; other exception types pass through
        /// unchanged.
        /// </summary>
        private void SendNotification(string method, object parameter)
        {
            try
            {
                _rpc.Notification(method, parameter);
            }
            catch (Exception ex) when (ex is IOException or TaskCanceledException or AggregateException)
            {
                HandleDisconnect();
                throw new IOException(ex.Message);
            }
        }

        /// <summary>
        /// Waits for the reply, and catch order matters. An AggregateException wrapping a
        /// RemoteInvocationException is a driver-side error: it goes to OnError, is rethrown as
        /// RpcException with the same code and message, and the transport stays open. Any other IO,
        /// cancellation or aggregate failure closes the transport, raises Disconnected and becomes
        /// an IOException.
        /// </summary>
        private void SendRequest(String method, Object parameters, int? timeoutMilliseconds = null)
        {
            try
            {
                _rpc.Request(method, parameters, timeoutMilliseconds);
            }
            catch (AggregateException ae) when (ae.InnerException is RemoteInvocationException rpce)
            {
                // Log the RPC error explicitly, but it still needs to be handled as a VPN driver error.
                HandleError((VpnErrorCode)rpce.ErrorCode, rpce.Message);
                throw new RpcException(new RpcError { Code = rpce.ErrorCode, Message = rpce.Message });
            }
            catch (Exception ex) when (ex is IOException or TaskCanceledException or AggregateException)
            {
                _rpc?.Close();
                HandleDisconnect();
                throw new IOException(ex.Message);
            }
        }

        /// <summary>
        /// Unlike the non-generic overload, this catches a bare RemoteInvocationException, raises
        /// OnError and then returns default(T) instead of throwing. An AggregateException, even one
        /// wrapping a remote error, takes the disconnect path and becomes an IOException without
        /// closing the transport.
        /// </summary>
        private T SendRequest<T>(String method, params Object[] parameters)
        {
            try
            {
                return _rpc.Request<T>(method, parameters);
            }
            catch (RemoteInvocationException re)
            {
                HandleError((VpnErrorCode)re.ErrorCode, re.Message);
            }
            catch (Exception ex) when (ex is IOException or TaskCanceledException or AggregateException)
            {
                HandleDisconnect();
                throw new IOException(ex.Message);
            }

            return default;
        }

        public void HandleOnLogDelegate(string logMessage)
        {
            Log.Debug("Log:" + logMessage);
        }

        public void HandleError(VpnErrorCode vpnErrorCode, string message)
        {
            OnError?.Invoke(vpnErrorCode, message);
        }

        public void HandleOnStatusDelegate(Dictionary<string, SiteStatus> sites, string ip4, string ip6)
        {
            // The dictionary is serialized for the log only when debug logging is on.
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"OnStatus: '{Serializer.ToJson(sites)}'");
            }

            // The raw dictionary is wrapped in a Sites object before OnSiteStatusChanged is raised
            // with both addresses.
            NotifyOnSiteStatusesChanged(new Sites.Types.Sites(sites), ip4, ip6);
        }

        public void SendToMessage(VpnDriverControlChannelMessageContract contract)
        {
            if (Log.IsTraceEnabled)
            {
                Log.Trace($"'{Serializer.ToJson(contract)}'");
            }

            // Hack: We're limiting the use of the control channel to one for VPND (registering the below identifier).
            // We're currently only using the control channel for validating netscript deployment
            contract.Id = "staticid"; 
            // Sent as a notification, so no reply is awaited; a lost link surfaces as IOException
            // from SendNotification.
            SendNotification("send-to", contract);
        }
        
        public void HandleOnSendToMessage(string id, string siteId, object message)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"'{id}', '{siteId}', '{Serializer.ToJson(message)}'");
            }

            // The id is only logged; listeners receive just the site id and the message.
            OnSendToMessageReceived?.Invoke(siteId, message);
        }

        public void HandleOnSendToError(string id, string siteId)
        {
            Log.Debug($"'{id}', '{siteId}'");
            OnSendToErrorReceived?.Invoke(siteId);
        }

        /// <summary>
        /// Hello is a convenient way to ensure the driver knows we have connected.
        /// </summary>
        public void HandleHello()
        {
            // Catching IOException keeps Connect from failing when only the hello cannot be sent;
            // SendNotification has already raised the disconnect status.
            try
            {
                SendNotification("hello", null);
            }
            catch (IOException e)
            {
                Log.Warn($"Unable to send notification '{e.Message}'");
            }
        }

        private void NotifyOnSiteStatusesChanged(
            Sites.Types.Sites sites, string ip4, string ip6)
        {
            OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
        }

        private void NotifyOnStatusChanged(VpnDriverCommunicationStatus status)
        {
            OnStatusChanged?.Invoke(status);
        }
    }
}
