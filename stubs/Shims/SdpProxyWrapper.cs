using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Shared.Debug;
using Shared.Ssl;

namespace Shared.Proxy;

/// <summary>
/// Stands in for the native SDP proxy library (local HTTP proxy, PAC server and DNS for the sites'
/// tunnels). It keeps the gateways, routes and DNS settings it is given, reads each registered
/// tunnel (SslWrapper.shim_read), hands control packets (type 250) to the control callback, and
/// calls the close callback when a tunnel closes. It proxies no HTTP and serves no PAC, so the
/// proxy and PAC settings are accepted and not used.
/// </summary>
public static class SdpProxyWrapper
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void VpnCtrlCallback(long id, nint buf, int len, nint param);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void VpnCloseCallback(long id, nint param);

    /// <summary>
    /// The level is a Shared.Debug.LogLevel value.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ProxyLogCallback(string msg, int level);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ProxyErrorCallback(string msg, nint param);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ProxyPacCallback(string pacUrl);

    private const byte TypeCtrl = 250;

    private static readonly ConcurrentDictionary<nint, Proxy> Proxies = new();
    private static long _lastProxy;
    private static long _lastGateway;

    public static nint sdp_proxy_new()
    {
        var handle = (nint)Interlocked.Increment(ref _lastProxy);
        Proxies[handle] = new Proxy();
        return handle;
    }

    public static void sdp_proxy_free(nint proxy) => Proxies.TryRemove(proxy, out _);

    public static void sdp_proxy_set_listen_host(nint proxy, string host)
    {
    }

    public static void sdp_proxy_set_pac_listen_host(nint proxy, string host)
    {
    }

    public static void sdp_proxy_set_listen_port_range(nint proxy, ushort firstPort, sbyte count)
    {
    }

    public static void sdp_proxy_set_pac_listen_port_range(nint proxy, ushort firstPort, sbyte count)
    {
    }

    public static void sdp_proxy_set_paccallback(nint proxy, ProxyPacCallback callback)
    {
    }

    public static void sdp_proxy_set_current_pac_script(nint proxy, string script)
    {
    }

    public static void sdp_proxy_update_current_pac_script(nint proxy, string script)
    {
    }

    public static void sdp_proxy_set_default_proxy(nint proxy, string hostAndPort)
    {
    }

    public static void sdp_proxy_add_noproxy_regexp(nint proxy, string regexp)
    {
    }

    public static void sdp_proxy_set_logcallback(nint proxy, ProxyLogCallback callback, int level)
    {
        var state = Proxies[proxy];
        state.LogCallback = callback;
        state.MinLevel = level;
    }

    public static void sdp_proxy_set_errorcallback(nint proxy, ProxyErrorCallback callback, nint param)
    {
        var state = Proxies[proxy];
        state.ErrorCallback = callback;
        state.ErrorParam = param;
    }

    /// <summary>
    /// Blocks until sdp_proxy_stop; 0 then.
    /// </summary>
    public static int sdp_proxy_run(nint proxy)
    {
        Proxies[proxy].Stopped.Wait();
        return 0;
    }

    public static void sdp_proxy_stop(nint proxy) => Proxies[proxy].Stopped.Set();

    /// <summary>
    /// Drops every gateway with its routes, and the DNS settings. The tunnels are not closed.
    /// </summary>
    public static void sdp_proxy_reset(nint proxy)
    {
        var state = Proxies[proxy];
        lock (state)
        {
            state.Gateways.Clear();
            state.DnsServers.Clear();
            state.DnsSearchDomains.Clear();
            state.DnsRewriterEntries = null;
        }

        state.Log(LogLevel.Debug, "Reset: gateways and DNS settings dropped.");
    }

    /// <summary>
    /// Registers a connected tunnel and starts reading it; returns the gateway id.
    /// </summary>
    public static long sdp_proxy_add_gateway(nint proxy, string name, string ip4, string ip6, uint tunnel, VpnCtrlCallback ctrlCallback,
        nint ctrlParam, VpnCloseCallback closeCallback, nint closeParam)
    {
        var state = Proxies[proxy];
        var gateway = new Gateway(Interlocked.Increment(ref _lastGateway), name, ip4, ip6, tunnel, ctrlCallback, ctrlParam, closeCallback, closeParam);
        lock (state)
        {
            state.Gateways[gateway.Id] = gateway;
        }

        state.Log(LogLevel.Debug, $"Gateway {gateway.Id} '{name}' ({ip4}, {ip6}) added on tunnel {tunnel}.");
        new Thread(() => ReadTunnel(state, gateway)) { IsBackground = true, Name = $"sdp proxy gateway {gateway.Id}" }.Start();
        return gateway.Id;
    }

    /// <summary>
    /// Forgets the gateway and its routes; its tunnel is left to the caller. Unknown ids are ignored.
    /// </summary>
    public static void sdp_proxy_del_gateway(nint proxy, long id)
    {
        var state = Proxies[proxy];
        lock (state)
        {
            state.Gateways.Remove(id);
        }

        state.Log(LogLevel.Debug, $"Gateway {id} removed.");
    }

    public static void sdp_proxy_add_route(nint proxy, string address, string prefixLength, long id) =>
        ChangeRoute(proxy, id, $"{address}/{prefixLength}", false, true);

    public static void sdp_proxy_del_route(nint proxy, string address, string prefixLength, long id) =>
        ChangeRoute(proxy, id, $"{address}/{prefixLength}", false, false);

    public static void sdp_proxy_add_excluded_route(nint proxy, string address, string prefixLength, long id) =>
        ChangeRoute(proxy, id, $"{address}/{prefixLength}", true, true);

    public static void sdp_proxy_del_excluded_route(nint proxy, string address, string prefixLength, long id) =>
        ChangeRoute(proxy, id, $"{address}/{prefixLength}", true, false);

    public static void sdp_proxy_add_dns_server(nint proxy, string ip)
    {
        var state = Proxies[proxy];
        lock (state)
        {
            state.DnsServers.Add(ip);
        }
    }

    public static void sdp_proxy_add_dns_search_domain(nint proxy, string domain)
    {
        var state = Proxies[proxy];
        lock (state)
        {
            state.DnsSearchDomains.Add(domain);
        }
    }

    /// <summary>
    /// servers: the comma-joined DNS servers (also given by sdp_proxy_add_dns_server); entries: the
    /// comma-joined "dns.server.IP.DOMAIN" entries whose domains are resolved through IP.
    /// </summary>
    public static void sdp_proxy_setup_dns_rewriter(nint proxy, string servers, string entries)
    {
        var state = Proxies[proxy];
        lock (state)
        {
            state.DnsRewriterEntries = entries;
        }
    }

    /// <summary>
    /// For tests: the registered gateway of that name in any proxy, with its routes, as they are
    /// now; null when there is none.
    /// </summary>
    public static GatewayState FindGateway(string name)
    {
        foreach (var state in Proxies.Values)
        {
            lock (state)
            {
                var gateway = state.Gateways.Values.FirstOrDefault(g => g.Name == name);
                if (gateway != null)
                {
                    return new GatewayState(gateway.Id, gateway.Tunnel, gateway.Ip4, gateway.Ip6, [.. gateway.Routes], [.. gateway.ExcludedRoutes],
                        [.. state.DnsServers], [.. state.DnsSearchDomains], state.DnsRewriterEntries);
                }
            }
        }

        return null;
    }

    private static void ChangeRoute(nint proxy, long id, string route, bool excluded, bool add)
    {
        var state = Proxies[proxy];
        lock (state)
        {
            if (!state.Gateways.TryGetValue(id, out var gateway))
            {
                state.ErrorCallback?.Invoke($"No gateway {id} for route {route}.", state.ErrorParam);
                return;
            }

            var routes = excluded ? gateway.ExcludedRoutes : gateway.Routes;
            if (add)
            {
                routes.Add(route);
            }
            else
            {
                routes.Remove(route);
            }
        }

        state.Log(LogLevel.Debug, $"{(excluded ? "Excluded route" : "Route")} {route} {(add ? "added to" : "removed from")} gateway {id}.");
    }

    /// <summary>
    /// Hands control packets to the gateway's callback while it is registered; IP packets are
    /// dropped (no stack). When the tunnel closes under a registered gateway, the gateway is
    /// dropped and its close callback called.
    /// </summary>
    private static void ReadTunnel(Proxy state, Gateway gateway)
    {
        var buffer = new byte[4 + ushort.MaxValue];
        int length;
        while ((length = SslWrapper.shim_read(gateway.Tunnel, buffer, buffer.Length)) > 0)
        {
            bool registered;
            lock (state)
            {
                registered = state.Gateways.ContainsKey(gateway.Id);
            }

            if (registered && buffer[0] == TypeCtrl)
            {
                var pinned = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                try
                {
                    gateway.CtrlCallback(gateway.Id, pinned.AddrOfPinnedObject(), length, gateway.CtrlParam);
                }
                finally
                {
                    pinned.Free();
                }
            }
        }

        bool removed;
        lock (state)
        {
            removed = state.Gateways.Remove(gateway.Id);
        }

        state.Log(LogLevel.Debug, $"Tunnel {gateway.Tunnel} of gateway {gateway.Id} closed.");
        if (removed)
        {
            gateway.CloseCallback(gateway.Id, gateway.CloseParam);
        }
    }

    /// <summary>
    /// A registered gateway as FindGateway reports it, with the DNS settings of its proxy.
    /// </summary>
    public record GatewayState(long Id, uint Tunnel, string Ip4, string Ip6, string[] Routes, string[] ExcludedRoutes, string[] DnsServers,
        string[] DnsSearchDomains, string DnsRewriterEntries);

    private sealed class Proxy
    {
        public readonly ManualResetEventSlim Stopped = new();
        public readonly Dictionary<long, Gateway> Gateways = new();
        public readonly List<string> DnsServers = new();
        public readonly List<string> DnsSearchDomains = new();
        public string DnsRewriterEntries;
        public ProxyLogCallback LogCallback;
        public int MinLevel;
        public ProxyErrorCallback ErrorCallback;
        public nint ErrorParam;

        public void Log(LogLevel level, string message)
        {
            if ((int)level >= MinLevel)
            {
                LogCallback?.Invoke(message, (int)level);
            }
        }
    }

    private sealed class Gateway(long id, string name, string ip4, string ip6, uint tunnel, VpnCtrlCallback ctrlCallback, nint ctrlParam,
        VpnCloseCallback closeCallback, nint closeParam)
    {
        public long Id { get; } = id;
        public string Name { get; } = name;
        public string Ip4 { get; } = ip4;
        public string Ip6 { get; } = ip6;
        public uint Tunnel { get; } = tunnel;
        public VpnCtrlCallback CtrlCallback { get; } = ctrlCallback;
        public nint CtrlParam { get; } = ctrlParam;
        public VpnCloseCallback CloseCallback { get; } = closeCallback;
        public nint CloseParam { get; } = closeParam;
        public List<string> Routes { get; } = new();
        public List<string> ExcludedRoutes { get; } = new();
    }
}
