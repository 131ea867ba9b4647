/*
 * Runs a native proxy through SdpProxyWrapper on a background thread and attaches each VPN site of
 * a deployment to it as a gateway with its own routes. The constructor creates and configures the
 * native proxy from the OS proxy settings and starts its loop. Deploy parses the deployment and
 * runs Redeploy on a worker task, which starts one connect thread per site through ReconnectSite,
 * then waits for a site to register before it sets up DNS and PAC settings. Native callbacks reach
 * managed objects through GCHandle pointers: control packets go to the site, and a close makes the
 * device reconnect that site. Logout clears _keepConnecting to stop connect retries, removes the
 * gateways and restores or enforces OS proxy settings, while _sites, _vpnProxySites and
 * _redeployLock each guard their own state.
 */
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Types;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Utility.Types;
using Shared.Vpn;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

namespace Shared.Proxy;

/// <summary>
/// Device where traffic goes through a VPN Proxy Server.
/// </summary>
public class ProxyVpnDevice : IVpnDevice
{
    #region Variables

    /// <summary>
    /// Keeping the callback delegates in static fields keeps them reachable for the life of the
    /// process, so the garbage collector cannot reclaim a delegate while native code still holds
    /// its function pointer.
    /// </summary>
    private static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = VpnProxySiteHandlerControlPacket;
    private static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = VpnProxySiteClose;
    private static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = ProxyLog;
    private static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = ProxyError;
    private static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = ProxyPacUpdated;

    /// <summary>
    /// The OS proxy configuration captured by the constructor; Logout writes it back unless the
    /// deployment asks to keep its own PAC URL. It is static, so it is shared by every instance.
    /// </summary>
    private static OsProxyConfig _currentOsProxyConfig = null;
    /// <summary>
    /// The last non-empty PAC URL reported by the native proxy; Redeploy replays it once DNS setup
    /// is finished.
    /// </summary>
    private static string _currentPacUrl = string.Empty;
    /// <summary>
    /// While true, ProxyPacUpdated still records the URL but does not push it to the OS settings;
    /// Redeploy sets it for the duration of DNS setup.
    /// </summary>
    private static bool _proxyPacUpdateDisabled = false;

    /// <summary>
    /// Resets every status entry to disconnected with no host, IP or error, then raises
    /// OnSiteStatusChanged once for the whole set; the event runs while _sites is locked.
    /// </summary>
    private void MarkAllSitesDown()
    {
        lock (_sites)
        {
            foreach (KeyValuePair<string, SiteStatus> pair in _sites.Statuses)
            {
                pair.Value.Host = null;
                pair.Value.Ip = null;
                pair.Value.Status = "disconnected";
                pair.Value.VpnErrorCode = VpnErrorCode.None;
            }
            OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
        }
    }

    #endregion

    #region Variables

    /// <summary>
    /// Status per site name, locked through the object itself; Redeploy seeds it, SetSiteStatus
    /// overwrites entries and Logout clears it.
    /// </summary>
    private readonly Sites _sites = new Sites();
    /// <summary>
    /// Connected sites keyed by site name; only ConnectSite adds to it, after a successful connect
    /// and gateway registration, and Redeploy's wait loop polls its Count.
    /// </summary>
    private readonly Dictionary<string, VpnProxySite> _vpnProxySites = new Dictionary<string, VpnProxySite>();
    /// <summary>
    /// Makes the check and set of _redeploying in Restart one step, so at most one restart thread
    /// starts while a redeploy is marked as running.
    /// </summary>
    private readonly object _redeployLock = new object();
    private readonly string _currentPacScript = string.Empty;
    /// <summary>
    /// Null means nothing is deployed; ConnectSite and Redeploy check it to abort when Logout has
    /// cleared it.
    /// </summary>
    private VpnDeployment _vpnDeployment;
    /// <summary>
    /// The policy PAC script last pushed to the native proxy, compared so that an unchanged script
    /// is not sent again.
    /// </summary>
    private string _enforcePacScript = string.Empty;
    private bool _redeploying = false;
    /// <summary>
    /// Cleared by Logout to end ConnectSite retry loops and make ReconnectSite a no-op; Redeploy
    /// sets it back to true.
    /// </summary>
    private bool _keepConnecting = true;
    /// <summary>
    /// Connect threads that have not ended yet.
    /// </summary>
    private int _connectingSites;
    /// <summary>
    /// Handle returned by sdp_proxy_new; the route methods, the loop and the finalizer check it
    /// against zero before using it.
    /// </summary>
    private readonly nint _proxyPtr = IntPtr.Zero;
    private readonly Thread _sdpProxyThread = null;
    private static IProxyAutoConfig _proxyAutoConfig;

    /// <summary>
    /// Raw deployment strings kept so that Deploy can skip a request whose JSON, p12 and CA match
    /// the last ones ordinally.
    /// </summary>
    private string _jsonDeployment;
    private string _p12;
    private string _ca;
    private string _ip4;
    private string _ip6;

    private bool _proxyRunning;

    private const string _debugName = "VPN Proxy Device";
    private const string _dnsPolicyFallbackServer = "169.254.254.169";

    /// <summary>
    /// Available sites changed event.
    /// </summary>
    public event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;

    /// <summary>
    /// Control Channel Message Received event.
    /// </summary>
    public event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;

    /// <summary>
    /// Control Channel Error event.
    /// </summary>
    public event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

    #endregion

    #region Constructors


    public ProxyVpnDevice(IProxyAutoConfig proxyAutoConfig = null,
                                string listenHost = "localhost",
                                ushort listenPort = 3128,
                                ushort listenPacScriptPort = 3198,
                                sbyte maxListenPorts = 10)
    {
        // The handle lets native code point back at this instance; its pointer is the parameter
        // given to the error callback.
        var handle = GCHandle.Alloc(this);

        // Every later setter takes _proxyPtr, so the native proxy must exist before any of them
        // runs.
        _proxyPtr = SdpProxyWrapper.sdp_proxy_new();
        SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
        SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);
        SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
        SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);
        // The current Log.Level is passed as an int, and ProxyLog casts the level it gets back to
        // LogLevel.
        SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int)Log.Level);
        SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, GCHandle.ToIntPtr(handle));
        SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);
        _proxyRunning = false;

        // Falling back to NullProxyAutoConfig lets the later calls use _proxyAutoConfig without
        // null checks.
        _proxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();

        // from all source from which a proxy pac/setting can be obtained get OsProxyConfig
        _currentOsProxyConfig = _proxyAutoConfig.GetOsProxyConfig();

        if (_currentOsProxyConfig.AutoConfigUrl.StartsWith($"http://{listenHost}:") &&
            _currentOsProxyConfig.AutoConfigUrl.Contains("/sdp_proxy_pac_"))
        {
            // we're trying to avoid infinite proxy looping, (in case of a reconnection at the point SdpProxy is running, the OS proxy config @url will be this vpn proxy)
            _currentOsProxyConfig.AutoConfigUrl = "";
            _currentOsProxyConfig.IsAutoConfigUrlEnabled = false;

            // set the vpn .pac fetched url to the one proper from OS proxy config
            _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
        }

        // download and open the pac file to obtain the script
        _currentPacScript = _currentOsProxyConfig.GetProxyAutoConfigScript();

        // load the .pac script into sdpProxy
        SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentPacScript);

        // use the OS HTTP proxy as default proxy when it is the only proxy configured
        if (_currentOsProxyConfig.HttpProxy.IsEnabled && _currentOsProxyConfig.TotalProxies == 1)
        {
            // A default upstream proxy is set only when the HTTP proxy is enabled and is the
            // single proxy configured, in the form server:port.
            Log.Info($"Setting default proxy to use: {_currentOsProxyConfig.HttpProxy.Server}:{_currentOsProxyConfig.HttpProxy.Port}");
            SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr, $"{_currentOsProxyConfig.HttpProxy.Server}:{_currentOsProxyConfig.HttpProxy.Port}");
        }

        // configure no-proxy hosts and IPs
        if (!string.IsNullOrEmpty(_currentOsProxyConfig.ProxyOverride))
        {
            // ProxyOverride is split on semicolons and each entry except "<local>" becomes a
            // no-proxy regexp; for example "10.*;<local>;intranet" registers "10.*" and
            // "intranet".
            foreach (var noProxy in _currentOsProxyConfig.ProxyOverride.Split(';'))
            {
                if (noProxy != "<local>")
                {
                    Log.Info($"Not using any proxy for hostnames or IPs matching: {noProxy}");
                    SdpProxyWrapper.sdp_proxy_add_noproxy_regexp(_proxyPtr, noProxy);
                }
            }
        }

        Log.Info("Running Evsatix Sdp Proxy");
        // A background thread, so it does not keep the process alive; SdpProxyLoop blocks inside
        // sdp_proxy_run.
        _sdpProxyThread = new Thread(SdpProxyLoop) { IsBackground = true };
        _sdpProxyThread.Start();
    }

    /// <summary>
    /// Runs only when the loop is marked running and the handle is set. The order is stop, then
    /// join, then free, so the native object is freed only after sdp_proxy_run has returned.
    /// </summary>
    ~ProxyVpnDevice()
    {
        if (_proxyRunning && _proxyPtr != IntPtr.Zero)
        {
            Log.Info($"Stopping SdpProxy Loop Thread.");
            SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);

            Log.Info($"Waiting for SdpProxy loop thread to stop.");
            _sdpProxyThread.Join();

            SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
            Log.Info($"SdpProxy loop thread stopped.");
        }
    }

    #endregion

    #region Interface methods

    public string Ip6 { get { return _ip6; } }

    public string Ip4 { get { return _ip4; } }

    public bool IsRedeploying { get { return _redeploying; } }

    /// <summary>
    /// Does nothing; sites are connected through Deploy and Restart, which both go through
    /// Redeploy.
    /// </summary>
    public void Connect()
    {

    }

    /// <summary>
    /// Native control-packet callback. param is the GCHandle allocated for the site in ConnectSite,
    /// so its Target is the VpnProxySite; the bytes are copied out of native memory into a managed
    /// array before the site handles them.
    /// </summary>
    protected static void VpnProxySiteHandlerControlPacket(long id, nint buf, int len, nint param)
    {
        GCHandle handle = GCHandle.FromIntPtr(param);
        VpnProxySite site = (VpnProxySite)handle.Target;

        Log.Debug($"Vpn Control Packet Received on site: '{site.Name}' ControlPacketLen: {len}");

        byte[] buffer = new byte[len];
        Marshal.Copy(buf, buffer, 0, len);

        site.HandleControlPacket(buffer, len, true);
    }

    /// <summary>
    /// Native close callback. param is the device handle allocated in ConnectSite, and id is the
    /// gateway id looked up in _vpnProxySites. Nothing happens during a redeploy or for an unknown
    /// id, and after a logout ReconnectSite returns at once because _keepConnecting is false.
    /// </summary>
    protected static void VpnProxySiteClose(long id, nint param)
    {
        if (param == IntPtr.Zero)
        {
            return;
        }
        var handle = GCHandle.FromIntPtr(param);
        ProxyVpnDevice proxy = (ProxyVpnDevice)handle.Target;
        var site = proxy.GetProxySiteByVpnId(id);
        if (!proxy.IsRedeploying && site != null)
        {
            Log.Info($"Vpn Site '{site.Name}' closed. Reconnecting.");
            proxy.SetSiteStatus(site.Name, "", "", "", VpnSiteStatus.Down, VpnErrorCode.None);
            proxy.ReconnectSite(site);
        }
    }

    /// <summary>
    /// The param pointer is not used; the message is only logged.
    /// </summary>
    protected static void ProxyError(string message, IntPtr param)
    {
        Log.Error(_debugName.CreateCallerLog($"Error: {message}"));
    }

    /// <summary>
    /// Maps the integer level sent by the native proxy back to LogLevel; a null message is logged
    /// as empty, and an unknown level is logged as a warning with the message appended.
    /// </summary>
    protected static void ProxyLog(string message, int level)
    {
        switch ((LogLevel)level)
        {
            case LogLevel.Debug:  Log.Debug(_debugName.CreateCallerLog(message ?? "")); break;
            case LogLevel.Dump:   Log.Dump(_debugName.CreateCallerLog(message ?? "")); break;
            case LogLevel.Error:  Log.Error(_debugName.CreateCallerLog(message ?? "")); break;
            case LogLevel.Fatal:  Log.Fatal(_debugName.CreateCallerLog(message ?? "")); break;
            case LogLevel.Info:   Log.Info(_debugName.CreateCallerLog(message ?? "")); break;
            case LogLevel.Trace:  Log.Trace(_debugName.CreateCallerLog(message ?? "")); break;
            case LogLevel.Warn:   Log.Warn(_debugName.CreateCallerLog(message ?? "")); break;
            default: Log.Warn(_debugName.CreateCallerLog("Invalid Log Level. Message: " + message)); break;
        }
    }

    /// <summary>
    /// Every non-empty URL is stored, even while updates are disabled, so Redeploy can replay the
    /// latest one; a null or empty URL is ignored entirely. The pushed config sets only the
    /// auto-config fields.
    /// </summary>
    protected static void ProxyPacUpdated(string pacurl)
    {
        if (string.IsNullOrEmpty(pacurl) == false)
        {
            _currentPacUrl = pacurl;

            if (_proxyPacUpdateDisabled == false)
            {
                Log.Info($"Updating per-user proxy settings to PAC Url: {pacurl}");

                // update all sources from which a proxy pac/setting can be obtained the OsProxyConfig
                var config = new OsProxyConfig
                {
                    AutoConfigUrl = pacurl,
                    IsAutoConfigUrlEnabled = true
                };
                _proxyAutoConfig.SetOsProxyConfig(config);
            }
        }
    }

    /// <summary>
    /// Linear scan on ProxySiteId under the dictionary lock; returns null when no registered site
    /// has that id, for example after Logout has cleared the dictionary.
    /// </summary>
    public VpnProxySite GetProxySiteByVpnId(long id)
    {
        lock (_vpnProxySites)
        {
            foreach (KeyValuePair<string, VpnProxySite> pair in _vpnProxySites)
            {
                if (pair.Value.ProxySiteId == id)
                {
                    return pair.Value;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Does not forward the packet; it only logs and reports success.
    /// </summary>
    public bool WritePacket(byte[] pkt, int len)
    {
        Log.Info("WritePacket: Do Nothing");
        return true;
    }

    /// <summary>
    /// Ignored while nothing is deployed. ConvertToSiteStatus can yield several entries, and each
    /// one overwrites the status under its key before the event is raised once inside the lock.
    /// </summary>
    public void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode)
    {
        if (_vpnDeployment == null)
        {
            return;
        }
        Log.Info($"Update Site Status '{site}' - Status: {status}");
        lock (_sites)
        {
            foreach (KeyValuePair<string, SiteStatus> i in SiteConfigToDeploy.ConvertToSiteStatus(site, gatewayId, gatewayHost, gatewayIp, status, vpnErrorCode))
            {
                _sites.Statuses[i.Key] = i.Value;
            }
            OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
        }
    }

    /// <summary>
    /// Returns early on null input, on raw strings identical to the stored ones, or on a parsed
    /// deployment equal to the current one. Otherwise _redeploying stays true for the whole
    /// Redeploy run, which makes Restart return and makes close callbacks do nothing.
    /// </summary>
    public async Task Deploy(string deploymentJson, string p12, string ca)
    {
        if (deploymentJson == null || p12 == null || ca == null)
        {
            Log.Warn($"Got bad deployment {deploymentJson} * {ca}");
            return;
        }

        if (_vpnDeployment != null &&
            string.Compare(deploymentJson, _jsonDeployment, StringComparison.Ordinal) == 0 &&
            string.Compare(p12, _p12, StringComparison.Ordinal) == 0 &&
            string.Compare(ca, _ca, StringComparison.Ordinal) == 0)
        {
            // already deployed!
            return;
        }

        var deployment = Serializer.ToObject<VpnDeployment>(deploymentJson);

        // This catches JSON that differs as text but parses to an equal deployment; returning here
        // also leaves the stored p12 and CA strings as they were.
        if (deployment.Equals(_vpnDeployment))
        {
            return;
        }

        lock (_redeployLock)
        {
            _redeploying = true;
        }

        try
        {
            // Stored before Redeploy starts because ConnectSite reads _p12 and _ca on its own
            // threads.
            _p12 = p12;
            _ca = ca;
            _jsonDeployment = deploymentJson;
            _vpnDeployment = deployment;

            // Redeploy blocks with sleeps and polling, so it runs on a thread-pool thread and the
            // caller awaits it.
            await Task.Run(() => Redeploy());
        }
        finally
        {
            lock (_redeployLock)
            {
                _redeploying = false;
            }
        }
    }

    public void SendToServer(VpnDriverControlChannelMessageContract contract)
    {
        // For logging only, the values of the three token fields are masked: "claimsToken":"abc"
        // becomes "claimsToken":"*"; the message sent is serialized again without masking.
        string censoredMessage = Regex.Replace(Serializer.ToJson(contract), "\"(claimsToken|entitlementToken|untrustedClaimsToken)\"[^\"]*\"[^\"]*\"", @"""$1"":""*""");
        bool result;
        lock (_vpnDeployment.Sites)
        {
            // contract.SiteId is used as the name key of _vpnProxySites, and a key that is not
            // registered makes the indexer throw KeyNotFoundException.
            VpnProxySite site = _vpnProxySites[contract.SiteId];
            Log.Debug($"SendToServer / {site.Name} : {censoredMessage}");
            result = site.SendTo(Serializer.ToJson(contract.Message));
        }

        // A failed send is reported through OnControlChannelErrorReceived with the same site id.
        if (!result)
        {
            OnControlChannelErrorReceived?.Invoke(contract.SiteId);
        }
    }

    /// <summary>
    /// Parses the reply text into a JsonNode and passes it to OnControlChannelMessageReceived
    /// subscribers under the given site.
    /// </summary>
    public void SendTo(string site, string msg)
    {
        Log.Debug($"SendTo reply {msg}");
        JsonNode node = Serializer.ToObject<JsonNode>(msg);
        OnControlChannelMessageReceived?.Invoke(site, node);
    }

    /// <summary>
    /// Returns at once if a redeploy or restart is already marked as running. The thread calls
    /// Logout with undeploy false, which only logs, then waits one second and calls
    /// Redeploy(false), so existing status entries stay and the deployment is rebuilt from the
    /// stored one.
    /// </summary>
    public void Restart()
    {
        Log.Info("Restarting connection with all sites");
        lock (_redeployLock)
        {
            // Redeploy all sites, it does not need a new deployment to work
            if (_redeploying)
            {
                return;
            }
            _redeploying = true;
        }

        Thread redeployThread = new Thread(() =>
        {
            try
            {
                Logout(undeploy: false);
                Thread.Sleep(1000);
                Redeploy(false);
            }
            finally
            {
                lock (_redeployLock)
                {
                    _redeploying = false;
                }
            }
        });
        redeployThread.Start();
    }

    /// <summary>
    /// With undeploy set, the deployment is cleared first so that ConnectSite and Redeploy see null
    /// and stop, and _keepConnecting is cleared to end retries. Each connected site then has its
    /// gateway removed, gets 500 ms to drain, and is logged out and has its tunnel closed.
    /// </summary>
    public void Logout(bool undeploy = true)
    {
        Log.Info($"Logout undeploy={undeploy}");
        if (undeploy && _vpnDeployment != null)
        {
            VpnDeployment deployment = _vpnDeployment;
            _vpnDeployment = null;
            _p12 = null;
            _ca = null;
            _jsonDeployment = null;
            _ip4 = null;
            _ip6 = null;

            // disconnect the sites
            _keepConnecting = false;
            // Locks the same list object that SendToServer locks through _vpnDeployment.Sites, so
            // a send and a logout do not overlap on the same deployment.
            lock (deployment?.Sites ?? new List<VpnSite>())
            {
                Log.Debug("Sites Logout");
                foreach (VpnSite site in deployment?.Sites ?? [])
                {
                    if (_vpnProxySites.ContainsKey(site.Name))
                    {
                        VpnProxySite vpnProxySite = _vpnProxySites[site.Name];

                        if (vpnProxySite != null)
                        {
                            Log.Info($"Unregistering site '{site.Name}' from SdpProxy");
                            SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, vpnProxySite.ProxySiteId);

                            Thread.Sleep(500); // give it time to finish pending requests

                            vpnProxySite.Logout();
                            vpnProxySite.CloseTunnel(true);
                        }
                    }
                }
            }
            // Marking the sites down before clearing gives subscribers one event with every site
            // disconnected; clearing the statuses afterwards raises no event.
            MarkAllSitesDown();

            lock (_sites)
            {
                _sites.Statuses.Clear();
            }
            lock (_vpnProxySites)
            {
                _vpnProxySites.Clear();
            }

            // The policy PAC URL stays in the OS settings only when the deployment asks to persist
            // it and the URL is not empty; otherwise the configuration captured at construction is
            // restored.
            if (deployment.ProxyAutoConfigUrlPersist && string.IsNullOrEmpty(deployment.ProxyAutoConfigUrl) == false)
            {
                Log.Info($"Leaving policy enforced settings to Proxy Auto Config Url: '{deployment.ProxyAutoConfigUrl}'");

                // leave policy enforced settings enabled and do not revert to the previous ones
                var osProxyConfig = new OsProxyConfig
                {
                    IsAutoConfigUrlEnabled = true,
                    AutoConfigUrl = deployment.ProxyAutoConfigUrl
                };
                _proxyAutoConfig.SetOsProxyConfig(osProxyConfig);
            }
            else
            {
                Log.Info($"Restoring OS Proxy Settings.");
                // Restore OS Proxy Settings
                _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
            }
        }
        Log.Info("Logout finished");
    }

    /// <summary>
    /// newSites is true from Deploy, which rebuilds one empty status per site, and false from
    /// Restart, which keeps the existing entries. The device addresses are the first non-null Ip4
    /// and Ip6 among the sites; with site A having only Ip6 x and site B having Ip4 y, the result
    /// is IPv4 y and IPv6 x.
    /// </summary>
    private void Redeploy(bool newSites = true)
    {
        if (_vpnDeployment == null)
        {
            Log.Warn("Deploy nothing");
            return;
        }

        lock (_sites)
        {
            if (newSites)
            {
                _sites.Statuses.Clear();
                foreach (var site in _vpnDeployment.Sites)
                {
                    _sites.Statuses[site.Name] = new SiteStatus();
                }
            }
        }

        Log.Info($"Deploying {_vpnDeployment.Sites.Count} sites");
        string ip4 = null;
        string ip6 = null;

        _keepConnecting = true;

        // Resetting the native proxy and clearing the dictionary drops the old gateways, so stale
        // gateway ids are no longer found before the new sites register.
        if (_vpnProxySites.Count > 0)
        {
            SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
            _vpnProxySites.Clear();
        }

        foreach (var site in _vpnDeployment.Sites)
        {
            if (ip4 == null)
            {
                ip4 = site.Ip4;
            }

            if (ip6 == null)
            {
                ip6 = site.Ip6;
            }

            Log.Info($"Site '{site.Name}' Dynamic routes: {site.EntitlementBasedRouting}");
            var vpnProxySite = new VpnProxySite(site, this);
            // Returns after starting a connect thread plus a 50 ms pause, so the sites connect in
            // parallel in the background.
            ReconnectSite(vpnProxySite);
            _ip4 = ip4;
            _ip6 = ip6;
        }

        Log.Info($"Allocated IPv4: {_ip4} IPv6: {_ip6}");

        // PAC URLs reported during DNS setup are only recorded; updates are enabled again and the
        // latest URL is replayed once DNS setup is done.
        _proxyPacUpdateDisabled = true;

        bool waitSync = true;

        // DNS setup waits until at least one site has connected and registered in _vpnProxySites,
        // polling every 500 ms. It stops waiting once no site is left connecting or on logout.
        while (waitSync)
        {
            lock (_vpnProxySites)
            {
                // With two sites still connecting and none registered, the loop keeps waiting; it
                // ends when one registers, when both connect threads have ended without
                // registering, or when Logout clears _keepConnecting.
                waitSync = _vpnProxySites.Count == 0 && _connectingSites > 0 && _keepConnecting;
            }
            Thread.Sleep(500);
        }

        // A logout during the wait cleared the deployment, so the method stops here after enabling
        // PAC updates again.
        if (_vpnDeployment == null)
        {
            _proxyPacUpdateDisabled = false;
            return;
        }

        bool dns_rewriter = false;
        bool found_search_domain = false;
        List<string> dnsServers = new List<string>();
        List<string> dnsDomains = new List<string>();

        // Servers that contain ':' are taken as IPv6 and skipped, and no server is added at all
        // when the device has no IPv4 address.
        foreach (string server in _vpnDeployment.DnsServers ?? new List<string>() )
        {
            if (server.IndexOf(':') == -1 && _ip4 != null)
            {
                SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, server);
                dnsServers.Add(server);
                Log.Info($"Default DNS Server: {server}");
            }
        }

        foreach (string domain in _vpnDeployment.SearchDomains ?? new List<string>())
        {
            var server = string.Empty;
            var dom = domain;

            // parse the search domains for .special.domains
            if (domain.StartsWith("dns.server."))
            {
                dns_rewriter = true;
                var index = "dns.server.".Length;
                if (domain.IndexOf(':', index) == -1)
                {
                    int nDots = 0;
                    var indexDot = index;

                    // skip the dots of the IPv4 server address
                    while (nDots < 4 && (indexDot = domain.IndexOf('.', indexDot + 1)) != -1) nDots++;

                    // Without a dot after the address there is no domain, and the entry is skipped.
                    if (indexDot == -1)
                    {
                        Log.Warn($"Invalid DNS Search Domain: {domain}");
                        continue;
                    }

                    dom = domain.Substring(indexDot + 1);
                    server = domain.Substring(index, indexDot - index);
                    dnsDomains.Add(domain);
                }
                else
                {
                    var indexDot = domain.IndexOf('.', index);
                    if (indexDot != -1)
                    {
                        dom = domain.Substring(indexDot + 1);
                        server = domain.Substring(index, indexDot - index);
                        dnsDomains.Add(domain);
                    }
                    else
                    {
                        dom = string.Empty;
                        Log.Warn($"Invalid DNS Search Domain: {domain}");
                    }
                }
            }

            if (dom != string.Empty)
            {
                // "default" with a server makes that server a default DNS server instead of a
                // search domain, and "nxdomain" with a server is skipped; a plain "default" with
                // no prefix is added as an ordinary search domain.
                if (dom == "default" && server != string.Empty)
                {
                    Log.Info($"Found special DNS domain .default");
                    Log.Info($"Default DNS Server: {server}");
                    SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, server);
                    dnsServers.Add(server);
                    continue;
                }
                else if (dom == "nxdomain" && server != string.Empty)
                {
                    Log.Info($"Skipping special DNS domain .nxdomain");
                    continue;
                }

                found_search_domain = true;
                // Only the domain is registered here; a paired server reaches the native side
                // through the raw entries passed to the DNS rewriter.
                SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr, dom);

                if (server != string.Empty)
                {
                    Log.Info($"DNS Server {server} will be used for Domain: {dom}");
                }
                else
                {
                    Log.Info($"DNS Domain {dom} added");
                }
            }
        }

        // The fallback server is added only when search domains were registered, no DNS server was
        // configured and the device has an IPv4 address.
        if (dnsServers.Count == 0 && found_search_domain && _ip4 != null)
        {
            Log.Info($"No default DNS Server configured. Using fallback DNS Server: {_dnsPolicyFallbackServer}");
            SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, _dnsPolicyFallbackServer);
            dnsServers.Add(_dnsPolicyFallbackServer);
        }

        string dnsServersString = string.Join(",", dnsServers);
        string dnsDomainsString = string.Join(",", dnsDomains);

        // The rewriter is set up only when at least one "dns.server." entry was seen; it gets the
        // servers and the raw entries as comma-joined lists.
        if (dns_rewriter)
        {
            SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(_proxyPtr, dnsServersString, dnsDomainsString);
        }

        _proxyPacUpdateDisabled = false;
        // Replays the most recent URL from the native proxy to the OS settings; nothing is pushed
        // if no URL has been reported yet.
        ProxyPacUpdated(_currentPacUrl);

        // The policy PAC script is fetched and pushed to the native proxy only when it differs
        // from the one last pushed; without a policy URL the stored script is reset, so a later
        // policy script is pushed even if it matches the old one.
        if (string.IsNullOrEmpty(_vpnDeployment.ProxyAutoConfigUrl) == false)
        {
            Log.Info($"Using Proxy Auto Config URL from policy: {_vpnDeployment.ProxyAutoConfigUrl}");

            var config = new OsProxyConfig
            {
                IsAutoConfigUrlEnabled = true,
                AutoConfigUrl = _vpnDeployment.ProxyAutoConfigUrl
            };
            var pacscript = config.GetProxyAutoConfigScript();
            Log.Debug($"Pac File Content {pacscript}");

            if (_enforcePacScript != pacscript)
            {
                SdpProxyWrapper.sdp_proxy_update_current_pac_script(_proxyPtr, pacscript);
                _enforcePacScript = pacscript;
            }
        }
        else
        {
            _enforcePacScript = string.Empty;
        }
    }

    /// <summary>
    /// Does nothing after a logout. A site whose ProxySiteId is not -1 has its gateway removed,
    /// gets 500 ms to drain, has its id reset to -1 and its tunnel closed. The counter goes up
    /// before the thread starts, so Redeploy's wait loop sees the site at once, and the finally
    /// block lowers it whatever ConnectSite does.
    /// </summary>
    public void ReconnectSite(VpnProxySite site)
    {
        // Requested logout, stop connecting
        if (!_keepConnecting)
        {
            return;
        }

        if (site.ProxySiteId != -1)
        {
            SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
            Thread.Sleep(500); // give it time to finish pending requests

            site.ProxySiteId = -1;
            site.CloseTunnel(true);
            Log.Info($"Reconnecting to Site: '{site.Name}'");
        }

        Interlocked.Increment(ref _connectingSites);
        Thread connectThread = new Thread(() =>
        {
            try
            {
                ConnectSite(site);
            }
            finally
            {
                Interlocked.Decrement(ref _connectingSites);
            }
        })
        { IsBackground = true };
        connectThread.Start();

        Thread.Sleep(50); // give the connect thread a time slice
    }

    /// <summary>
    /// Retries every 2 s until the site connects, an unrecoverable certificate, server-name or CRL
    /// error stops it, or _keepConnecting is cleared. On success, the handles for the site and the
    /// device become the parameters of the native control and close callbacks, and the returned
    /// gateway id is stored on the site before the site and its routes are registered.
    /// </summary>
    private void ConnectSite(VpnProxySite site)
    {
        if (_vpnDeployment == null)
        {
            Log.Info($"Deployment had been aborted. Aborting connection to site {site.Name}");
            return;
        }

        while (_keepConnecting)
        {
            VpnErrorCode vpnSiteStatus = site.Connect(_p12, _ca);

            if (vpnSiteStatus == VpnErrorCode.None)
            {
                Log.Info($"Site '{site.Name}' connected. Registering in SdpProxy");

                GCHandle siteHandle = GCHandle.Alloc(site);
                GCHandle deviceHandle = GCHandle.Alloc(this);

                site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(
                                                                    _proxyPtr,
                                                                    site.Name ?? "",
                                                                    site.Ip4 ?? "",
                                                                    site.Ip6 ?? "",
                                                                    site.Tunnel,
                                                                    vpnCtrlCallback,
                                                                    GCHandle.ToIntPtr(siteHandle),
                                                                    vpnCloseCallback,
                                                                    GCHandle.ToIntPtr(deviceHandle));

                Log.Info($"Site '{site.Name}' registered in SdpProxy");

                lock (_vpnProxySites)
                {
                    _vpnProxySites[site.Name] = site;
                }

                Log.Info($"Registering routes for '{site.Name}'");

                foreach (string route in site.Routes)
                {
                    var routeParts = route.Split('/');
                    if ((routeParts[0].IndexOf(':') == -1 && site.Ip4 != null) || (routeParts[0].IndexOf(':') != -1 && site.Ip6 != null))
                    {
                        AddSiteRoute(site.ProxySiteId, route);
                        Log.Debug($"Site '{site.Name}' Static route: {route}");
                    }
                }

                foreach (string route in site.ExcludedRoutes)
                {
                    var routeParts = route.Split('/');
                    if ((routeParts[0].IndexOf(':') == -1 && site.Ip4 != null) || (routeParts[0].IndexOf(':') != -1 && site.Ip6 != null))
                    {
                        AddSiteExcludedRoute(site.ProxySiteId, route);
                        Log.Debug($"Site '{site.Name}' Excluded route: {route}");
                    }
                }

                // Dynamic routes are registered with the same call as static routes.
                foreach (string route in site.DynamicRoutes)
                {
                    var routeParts = route.Split('/');
                    if ((routeParts[0].IndexOf(':') == -1 && site.Ip4 != null) || (routeParts[0].IndexOf(':') != -1 && site.Ip6 != null))
                    {
                        AddSiteRoute(site.ProxySiteId, route);
                        Log.Debug($"Site '{site.Name}' Dynamic route: {route}");
                    }
                }

                break;
            }
            else if (vpnSiteStatus == VpnErrorCode.BadClientCertificate ||
                    vpnSiteStatus == VpnErrorCode.BadServerCertificate ||
                    vpnSiteStatus == VpnErrorCode.BadCACertificate ||
                    vpnSiteStatus == VpnErrorCode.ServerNameError ||
                    vpnSiteStatus == VpnErrorCode.CrlMissing ||
                    vpnSiteStatus == VpnErrorCode.CrlCertRevoked)
            {
                Log.Warn($"Unrecoverable SSL Error while connecting with site. Aborting site connection");
                break;
            }
            else
            {
                // Recoverable error, wait a little and try to reconnect
                Thread.Sleep(2000);
            }
        }
    }

    /// <summary>
    /// The route must contain '/', because the address and prefix are passed separately; without
    /// it, routeParts[1] throws IndexOutOfRangeException.
    /// </summary>
    public void AddSiteRoute(long siteId, string route)
    {
        if (_proxyPtr != IntPtr.Zero)
        {
            var routeParts = route.Split('/');

            Log.Debug($"Adding route {route} through site {siteId}");
            SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, routeParts[0], routeParts[1], siteId);
        }
    }

    public void AddSiteExcludedRoute(long siteId, string route)
    {
        if (_proxyPtr != IntPtr.Zero)
        {
            var routeParts = route.Split('/');

            Log.Debug($"Adding Excluded route {route} through site {siteId}");
            SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, routeParts[0], routeParts[1], siteId);
        }
    }

    /// <summary>
    /// Mirrors AddSiteRoute; the address, prefix and site id must match those used when the route
    /// was added.
    /// </summary>
    public void RemoveSiteRoute(long siteId, string route)
    {
        if (_proxyPtr != IntPtr.Zero)
        {
            var routeParts = route.Split('/');

            Log.Debug($"Removing route {route} from site {siteId}");
            SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, routeParts[0], routeParts[1], siteId);
        }
    }

    public void RemoveSiteExcludedRoute(long siteId, string route)
    {
        if (_proxyPtr != IntPtr.Zero)
        {
            var routeParts = route.Split('/');

            Log.Debug($"Removing Excluded route {route} from site {siteId}");
            SdpProxyWrapper.sdp_proxy_del_excluded_route(_proxyPtr, routeParts[0], routeParts[1], siteId);
        }
    }

    /// <summary>
    /// Sets the running flag the finalizer checks, then blocks in sdp_proxy_run until the proxy is
    /// stopped; a non-zero exit code throws on this loop thread, and the flag is then left set.
    /// </summary>
    private void SdpProxyLoop()
    {
        _proxyRunning = true;
        if (_proxyPtr != IntPtr.Zero)
        {
            int exitCode = SdpProxyWrapper.sdp_proxy_run(_proxyPtr);
            if (exitCode != 0)
            {
                throw new ApplicationException("SdpProxy Aborted!");
            }
        }

        _proxyRunning = false;
    }

    #endregion
}
