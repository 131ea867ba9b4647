/*
 * Drives the VPN driver connection from a polling loop. When the retry timer allows, a Process
 * call connects if prerequisites are met, pushes the log level and site configuration, applies
 * site statuses reported by the driver and forwards disconnected gateways. Driver events arrive on
 * other calls and only record state; the latest site update waits in _updatedSites under a lock on
 * the site status provider until the next pass applies it. While the provider reports a suspended
 * session, each driver event handler returns early.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using System;
using System.IO;
using Shared.Vpn;
using SiteConfig = Shared.Client.Logic.Components.Sites.Types.SiteConfig;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverLogic
    {
        /// <summary>
        /// Set to Working at the start of each Process call and on a site config update; set to
        /// Idle only after a successful pass while the driver is not OutOfSync.
        /// </summary>
        public LogicStatus Status { get; private set; }

        public delegate void VpnDriverSettingsChangedDelegate(bool connected, string ipV4, string ipV6);
        public event VpnDriverSettingsChangedDelegate OnVpnStatusUpdated;

        public delegate void NetworkIdleStatusDelegate(uint secondsIdle);
        public event NetworkIdleStatusDelegate OnNetworkIdleStatus;

        /// <summary>
        /// Changed only by driver connection events outside suspension; site status updates are
        /// dropped while it is false.
        /// </summary>
        private bool _connected = false;
        private string _ipV4;
        private string _ipV6;

        private readonly IVpnDriver _vpnDriver;
        
        private readonly RetryTimer _vpnDriverReconnectRetryTimer;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly string _debugName;

        /// <summary>
        /// Set after each connect and on any log level change; cleared only after SetLogLevel
        /// returns, so a failed attempt is retried on the next pass.
        /// </summary>
        private bool _trySetLogLevel;
        /// <summary>
        /// True once a pass saw the prerequisites fulfilled, so the driver is closed only once when
        /// they are lost, not on every pass.
        /// </summary>
        private bool _canUnDeploy;
        
        /// <summary>
        /// Latest site update from the driver waiting for Process; guarded by the lock on
        /// _siteStatusProvider, and null when nothing is pending.
        /// </summary>
        private Sites.Types.Sites _updatedSites;


        public VpnDriverLogic(IVpnDriver vpnDriver, RetryTimer reconnectRetryTimer, ISiteStatusProvider siteStatusProvider, ICertificateProvider certificateProvider)
        {
            Status = LogicStatus.Working;

            _debugName = vpnDriver.DriverName;

            _vpnDriver = vpnDriver;
            _vpnDriverReconnectRetryTimer = reconnectRetryTimer;
            // Sets the behavior of the retry timer to stop, for reconnect scenarios, we will preserve the current timeout time
            // This is to prevent that a client has to wait 16 seconds (because of preserve behavior) when it reconnects to the driver
            // with a new netscript policy.
            _vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
            
            _siteStatusProvider = siteStatusProvider;
            _certificateProvider = certificateProvider;

            _vpnDriver.OnSiteStatusChanged +=  HandleOnSiteStatusesChanged;
            _vpnDriver.OnError += HandleError;
            _vpnDriver.OnConnectionChanged +=  VpnDriverOnConnectionChanged;
            _vpnDriver.OnNetworkIdleStatus += HandleNetworkIdleStatus;
            _siteStatusProvider.OnSiteConfigUpdated += HandleOnSiteConfigUpdated;

            // A static event, so Dispose must unsubscribe to release this instance.
            Log.OnLogLevelChanged += HandleLogLevelChanged;
        }

        public void Dispose()
        {
            _vpnDriver.OnSiteStatusChanged -= HandleOnSiteStatusesChanged;
            _vpnDriver.OnError -= HandleError;
            _vpnDriver.OnConnectionChanged -= VpnDriverOnConnectionChanged;
            _vpnDriver.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
            _siteStatusProvider.OnSiteConfigUpdated -= HandleOnSiteConfigUpdated;
            Log.OnLogLevelChanged -= HandleLogLevelChanged;

            Log.Info(_debugName.CreateCallerLog("Closing connection."));
            _vpnDriver.Close();
        }

        /// <summary>
        /// The timer is restarted with Normal behavior before the attempt, so a failed pass leaves
        /// it armed to retry at the next timeout; only a successful pass sets it back to Inactive.
        /// </summary>
        public void Process(Time currentTime)
        {
            Status = LogicStatus.Working;

            if (!_vpnDriverReconnectRetryTimer.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                _vpnDriverReconnectRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
                if (ProcessInternal())
                {
                    // Successfully driver logic (makes no sense to reconnect)
                    _vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
                    if(!_vpnDriver.OutOfSync) Status = LogicStatus.Idle;
                }
            }
            catch (IOException e)
            {
                // IO and RPC errors are logged and swallowed so the caller's loop keeps running;
                // Status stays Working.
                Log.Error(_debugName.CreateCallerLog($"Connection failed. Reason '{e.Message}'."));
            }
            catch (RpcException e)
            {
                Log.Debug(_debugName.CreateCallerLog($"Unexpected RPC error received. Error '{e.RpcError}'."));
            }
            catch (FormatException e)
            {
                // This indicates that certain communication  with the driver (ex: synchronization of the site config) failed because
                // the format received is not supported
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (NotImplementedException e)
            {
                // An unimplemented driver method is handled like an unsupported format: both leave
                // Process as ApiVersionIncompatibleException.
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
        }

        public void LogExtraInfo()
        {
            _vpnDriver.LogExtraInfo();
        }
        
        /// <summary>
        /// Each path that does not throw returns true, so Process treats any pass without
        /// exceptions as success, including one that skipped connecting.
        /// </summary>
        private bool ProcessInternal()
        {
            if (!_vpnDriver.Connected)
            {
                if(!_siteStatusProvider.ArePrerequisitesFulfilled())
                {
                    // Skip connect since we have not received VPN certificate or ready to deploy. Wait until to re-evaluate logic in a bit
                    return true;
                }

                Log.Info(_debugName.CreateCallerLog("Connecting."));
                // If Connect throws, the log level flag is not set; Process logs the error and the
                // connect is tried again after the next timeout.
                _vpnDriver.Connect();

                // Driver has changed, update driver log level
                _trySetLogLevel = true;
            }

            
            // Log Level Change?
            if (_trySetLogLevel)
            {
                Log.Info(_debugName.CreateCallerLog($"Setting log level to '{Log.Level}'."));
                _vpnDriver.SetLogLevel(Log.Level);
                _trySetLogLevel = false;
            }

            // Checked again because a connection opened in an earlier pass stays open after the
            // prerequisites disappear.
            if (!_siteStatusProvider.ArePrerequisitesFulfilled())
            {
                if (_canUnDeploy)
                {
                    Log.Info(_debugName.CreateCallerLog("Closing connection - waiting for prerequisites (re-authenticate || VPN certificate || Suspend)."));
                    _vpnDriver.Close();
                    _canUnDeploy = false;
                }
            }
            else
            {
                _canUnDeploy = true;
                // Keep session and service client informed about the current configuration
                if(_vpnDriver.Connected && _siteStatusProvider.SiteConfig != null)
                {
                    // Sent on every successful pass while connected, not only when the
                    // configuration has changed.
                    _vpnDriver.SynchronizeSiteConfig(_siteStatusProvider.SiteConfig);
                }
                
            }

            // This is the lock the event handlers use, so an update cannot be lost or applied
            // after a disconnect has cleared it.
            lock (_siteStatusProvider)
            {
                if (_updatedSites != null)
                {
                    Log.Debug(_debugName.CreateCallerLog("Applying site updates from the driver."));
                    _siteStatusProvider.Sites = _updatedSites;
                    _updatedSites = null;
                }
            }
            
            // Disconnect' any of the site specified
            var disconnectedGateways = _siteStatusProvider.PopDisconnectedGateways();
            // PopDisconnectedGateways removes the entries it returns, so each disconnect is forwarded
            // once.
            if (disconnectedGateways.Count > 0)
            {
                _vpnDriver.GatewayDisconnected(disconnectedGateways);
            }

            return true;
        }

        /// <summary>
        /// A certificate rejection forces a VPN certificate renewal unless a CA certificate update
        /// is already forced, which is left in place; other codes are only logged.
        /// </summary>
        private void HandleError(VpnErrorCode code, string message)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring driver error because this session is suspended");
                return;
            }

            Log.Warn(_debugName.CreateCallerLog($"Error: '{code}'. Message: {message}"));

            if (code.IsBadClientCertificate() &&
                _certificateProvider.CertificationForceUpdate != CertificationForceUpdate.NextCaCert)
            {
                Log.Info(_debugName.CreateCallerLog($"Rejected the VPN certificate with '{message}'. Will renew it."));
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            }
        }
        
        /// <summary>
        /// Suspended sessions drop idle updates; otherwise the value is passed on unchanged.
        /// </summary>
        private void HandleNetworkIdleStatus(uint secondsIdle)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring idle timeout update because this session is suspended");
                return;
            }

            // We expect the logic instance (SessionActive/SessionSuspended) to register an event handler.
            OnNetworkIdleStatus?.Invoke(secondsIdle);
        }

        /// <summary>
        /// Only the newest update is kept, so a second event before the next Process pass replaces
        /// the first. The addresses are stored and raised at once, while the site statuses wait for
        /// Process.
        /// </summary>
        private void HandleOnSiteStatusesChanged(Sites.Types.Sites sites, string ip4, string ip6)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring site update because this session is suspended");
                return;
            }
            
            if (!_connected)
            {
                Log.Debug("Ignoring site update because driver disconnect is ongoing");
                return;
            }

            var siteStatuses = string.Join(";", sites.Statuses);
            Log.Debug(_debugName.CreateCallerLog($"Statuses: '{siteStatuses}'"));

            lock (_siteStatusProvider)
            {
                // We've got (another) status update, clear the outdated one and keep the latest one.
                if (_updatedSites != null) Log.Debug("Got new sites updated. Ignoring queued.");
                _updatedSites = sites;
            }

            _ipV4 = ip4;
            _ipV6 = ip6;

            OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
        }

        /// <summary>
        /// Only marks Status as Working; the retry timer is not touched, so the next pass still
        /// waits for it.
        /// </summary>
        private void HandleOnSiteConfigUpdated(SiteConfig siteConfig)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring site config update because this session is suspended");
                return;
            }

            Status = LogicStatus.Working;
        }

        /// <summary>
        /// On disconnect the pending update is discarded and all sites are marked disconnected
        /// inside the shared lock, so a later Process pass cannot apply stale statuses. The last
        /// known addresses are kept and raised with the new state.
        /// </summary>
        private void VpnDriverOnConnectionChanged(bool connected)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring driver connection update because this session is suspended");
                return;
            }

            if (!connected)
            {
                lock (_siteStatusProvider)
                {
                    _updatedSites = null;
                    _siteStatusProvider.SetAllSitesDisconnected();
                }
            }

            _connected = connected;
            OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
        }

        /// <summary>
        /// Only sets a flag; the new level reaches the driver on the next Process pass that gets
        /// past the retry timer.
        /// </summary>
        private void HandleLogLevelChanged(LogLevel logLevel)
        {
            _trySetLogLevel = true;
        }
    }
}
