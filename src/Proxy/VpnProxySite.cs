/*
 * Represents one VPN site for the proxy. It copies the site's configuration, picks one of its
 * gateways by weight and health, and opens a tunnel to it through the SslWrapper native shims. It
 * then handles the control messages that arrive on that tunnel. Connect must run before
 * HandleControlPacket or SendTo, because both use the gateway and tunnel handle that Connect
 * stores. Incoming messages are dispatched by subtype: status updates, JSON-RPC text forwarded to
 * ProxyVpnDevice.SendTo, route lists diffed and pushed to the device, fragments reassembled and
 * dispatched again, and app-health reports that can trigger a reconnect. SendTo builds outgoing
 * JSON-RPC packets, compressing and fragmenting them as needed.
 */
using Microsoft.VisualStudio.Threading;
using Microsoft.Win32;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Shared.Ssl;
using Shared.Utility;
using Shared.Utility.Url;
using Shared.Utility.Version;
using Shared.Vpn;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Serialization;

namespace Shared.Proxy
{
    public class VpnProxySite
    {
        /// <summary>
        /// The list properties are assigned by reference, so Routes, Gateways and ExcludedRoutes
        /// are the same List objects as in the site. Both dynamic lists start empty, so every route
        /// in the first ROUTES message counts as newly added. ProxySiteId stays -1 until something
        /// outside this class sets it, and UpdateDynamicRoutes passes that id to the device.
        /// </summary>
        public VpnProxySite(VpnSite site, ProxyVpnDevice vpn)
        {
            this._proxyVpnDevice = vpn;

            _dynamicRoutes = new List<string>();
            _dynamicExcludedRoutes = new List<string>();

            Name = site.Name;
            Ip4 = site.Ip4;
            Ip6 = site.Ip6;
            Routes = site.Routes;
            Gateways = site.Gateways;
            ExcludedRoutes = site.ExcludedRoutes;
            SpaConfigWithMode = site.SpaConfigWithMode;
            EntitlementBasedRouting = site.EntitlementBasedRouting;
            ProxySiteId = -1;
        }

        /// <summary>
        /// UpdateDynamicRoutes replaces the backing list instead of editing it. A reference read
        /// from either property earlier therefore keeps showing the old set.
        /// </summary>
        public List<string> DynamicRoutes { get { return _dynamicRoutes; } }
        public List<string> DynamicExcludedRoutes { get { return _dynamicExcludedRoutes; } }

        [JsonPropertyName("Name")]
        public string Name { get; set; }

        /// <summary>
        /// When Ip4 is null, IPv4 entries in ROUTES messages are dropped; Ip6 has the same effect
        /// for IPv6. WhenWritingDefault leaves the property out of JSON when it is null.
        /// </summary>
        [JsonPropertyName("Ip4")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string Ip4 { get; set; }

        [JsonPropertyName("Ip6")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string Ip6 { get; set; }

        [JsonPropertyName("Routes")]
        public List<string> Routes { get; set; }

        [JsonPropertyName("Gateways")]
        public List<VpnGateway> Gateways { get; set; }

        [JsonPropertyName("ExcludedRoutes")]
        public List<string> ExcludedRoutes { get; set; }

        [JsonPropertyName("SpaConfigWithMode")]
        public SpaConfigWithMode SpaConfigWithMode { get; set; }

        [JsonPropertyName("EntitlementBasedRouting")]
        public bool EntitlementBasedRouting { get; set; }

        [JsonPropertyName("ProxySiteId")]
        public long ProxySiteId { get; set; }

        /// <summary>
        /// The value is 0 whenever no tunnel is open: before Connect, after a failed Connect, and
        /// after CloseTunnel.
        /// </summary>
        public uint Tunnel { get { return this._tunnel; } }

        /// <summary>
        /// Returns the host unchanged if it already parses as an IPv4 or IPv6 literal; otherwise it
        /// resolves the name and returns one of the addresses. On a socket or IO error it logs and
        /// returns an empty string. Connect relies on a literal coming back unchanged: that is how
        /// it tells an IP gateway apart from a named one.
        /// </summary>
        private string Lookup(string host)
        {
            IPAddress dummy;
            if (IPAddress.TryParse(host, out dummy))
            {
                return host;
            }

            try
            {
                IPHostEntry hostEntry;
                DNSLookup.Resolve(host, 10, out hostEntry);
                // A random index spreads connections across all addresses the name resolves to.
                Random r = new Random();
                return hostEntry.AddressList[r.Next(0, hostEntry.AddressList.Length)].ToString();
            }
            catch (System.Net.Sockets.SocketException e)
            {
                SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
            }
            catch (AggregateException e)
            {
                // Handle swallows inner SocketExceptions only. If any other inner exception is
                // present, Handle throws a new AggregateException holding those, so the failure
                // reaches the caller.
                e.Handle((ex) =>
                {
                    if (ex is System.Net.Sockets.SocketException)
                    {
                        SslWrapper.shim_log_device("lookup of " + host + " failed: " + ex.Message);
                        return true;
                    }
                    return false;
                });
            }
            catch (System.IO.IOException e)
            {
                SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
            }

            return "";
        }

        /// <summary>
        /// A gateway is a candidate when it has not been marked dead within the last 30 seconds and
        /// its AppsUnhealthy equals the lowest count among all gateways. One candidate is then
        /// chosen by weighted random draw. For example, with weights 1 and 3 the total is 4 and
        /// randPos is 0 to 3: 0 selects the first gateway (running total 1 &gt; 0), and 1 to 3
        /// select the second. Enumerable.Min throws on an empty sequence, so Gateways must not be
        /// empty.
        /// </summary>
        private VpnGateway PickGateway()
        {
            // find least unhealthy apps counter (should work when all counters are 0)
            uint leastUnhealthy = Gateways.Min(gw => gw.AppsUnhealthy);

            int totalWeight = 0;
            foreach (var gw in this.Gateways)
            {

                if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30 && gw.AppsUnhealthy <= leastUnhealthy)
                {
                    totalWeight += gw.Weight;
                }
            }
            if (totalWeight > 0)
            {
                int randPos = new Random().Next(0, totalWeight);
                totalWeight = 0;
                foreach (var gw in this.Gateways)
                {
                    if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30 && gw.AppsUnhealthy <= leastUnhealthy)
                    {
                        totalWeight += gw.Weight;
                        if (totalWeight > randPos)
                        {
                            return gw;
                        }
                    }
                }
            }
            // All should fail, but guard this as well.
            foreach (var gw in this.Gateways)
            {
                // This fallback is reached when no candidate has positive weight. It first takes a
                // gateway whose DeadAt was never set, or was cleared by Connect. If none exists,
                // it takes the gateway that has been dead longest when no apps are reported
                // unhealthy, otherwise the gateway with the fewest unhealthy apps. On a tie, the
                // earlier gateway in the list wins.
                if (gw.DeadAt == DateTime.MinValue)
                {
                    return gw;
                }
            }

            if (leastUnhealthy == 0)
            {
                return Gateways.Aggregate((VpnGateway)null, (best, next) => best == null || best.DeadAt > next.DeadAt ? next : best, best => best);
            }
            else
            {
                return Gateways.Aggregate((VpnGateway)null, (best, next) => best == null || best.AppsUnhealthy > next.AppsUnhealthy ? next : best, best => best);
            }
        }

        public VpnErrorCode Connect(string p12, string ca)
        {
            // The chosen gateway's health counters and DeadAt are cleared before connecting. A
            // failure below then stamps a fresh DeadAt, which keeps this gateway out of
            // PickGateway's candidates for the next 30 seconds.
            this._currentVpnGateway = PickGateway();
            this._currentVpnGateway.AppsTotal = 0;
            this._currentVpnGateway.AppsUnhealthy = 0;
            this._currentVpnGateway.AppsHealthTime = DateTime.MinValue;
            this._currentVpnGateway.DeadAt = DateTime.MinValue;

            this._currentIP = Lookup(_currentVpnGateway.Hostname);
            // _currentHost holds the hostname only when Lookup returned something different from
            // it, so it is empty when the gateway is configured by IP. If resolution fails,
            // _currentIP is empty and _currentHost holds the name.
            this._currentHost = this._currentIP != this._currentVpnGateway.Hostname ? this._currentVpnGateway.Hostname : "";

            Log.Info(_debugName.CreateCallerLog($"Connecting to Site '{Name}' using {_currentHost}:{_currentVpnGateway.Port} ({_currentIP}) with {_currentVpnGateway.Protocol}."));

            VpnDriverError error;
            // The protocol string is compared exactly and case-sensitively with "dtls" and "quic";
            // any other value leaves both flags false. When SpaConfigWithMode is null, all three
            // SPA arguments are passed as null.
            this._tunnel = SslWrapper.shim_connect(this.Name, this._currentHost, this._currentIP, this._currentVpnGateway.Port, 30, true, this._currentVpnGateway.Protocol.Equals("dtls"), this._currentVpnGateway.Protocol.Equals("quic"), p12, ca, this.SpaConfigWithMode?.Mode.ToLower(), this.SpaConfigWithMode?.Name, this.SpaConfigWithMode?.Key, null, ApplicationVersion.Current().Version, out error);
            if (this._tunnel == 0 || error.VpnErrorCode != VpnErrorCode.None)
            {
                this._currentVpnGateway.DeadAt = DateTime.Now;
                this._proxyVpnDevice.SetSiteStatus(this.Name, null, null, null, VpnSiteStatus.Down, error.VpnErrorCode);
                Log.Info(_debugName.CreateCallerLog($"Connection to {_currentHost} ({_currentIP}) failed: {error.ToLogString()}"));
                // The shim can hand back a handle even when it also reports an error. That handle
                // is closed here so _tunnel is always 0 after a failed connect.
                if (this._tunnel != 0)
                {
                    SslWrapper.shim_disconnect(this._tunnel);
                    this._tunnel = 0;
                }
            }
            else
            {
                this._proxyVpnDevice.SetSiteStatus(this.Name, this._currentVpnGateway.Id, this._currentHost, this._currentIP, VpnSiteStatus.Connected, VpnErrorCode.None);
                Log.Info(_debugName.CreateCallerLog($"Connection opened with {_currentHost} ({_currentIP})"));
            }

            return error.VpnErrorCode;
        }

        /// <summary>
        /// Only writes a log line, and only while a tunnel is open. It neither closes the tunnel
        /// nor changes the site status.
        /// </summary>
        public void Logout()
        {
            if (this._tunnel != 0)
                Log.Info(_debugName.CreateCallerLog("Logging out from Site '" + this.Name + "'"));
        }

        /// <summary>
        /// The Down status is sent, when requested, even if no tunnel is open. The rules flag is
        /// cleared on every call.
        /// </summary>
        public void CloseTunnel(bool sendStatus = true)
        {
            if (sendStatus)
            {
                this._proxyVpnDevice.SetSiteStatus(this.Name, null, null, null, VpnSiteStatus.Down, VpnErrorCode.None);
            }
            // The site rules are not valid anymore
            this._tunnelRulesReady = false;

            if (this._tunnel == 0)
                return;
            Log.Info(_debugName.CreateCallerLog("Closing VpnTunnel from Site '" + this.Name + "'"));

            // _tunnel is zeroed before the native disconnect, so anything reading Tunnel or
            // _tunnel during or after the call sees no tunnel.
            var tmp = this._tunnel;
            this._tunnel = 0;
            SslWrapper.shim_disconnect(tmp);
        }

        private static Boolean IsIP4Routeable(byte[] addr)
        {
            //skip 0.0.0.0/8 and loopback
            if (addr[0] == 0 || addr[0] == 127)
                return false;
            //skip broadcast
            if (addr[0] == 255 && addr[1] == 255 && addr[2] == 255 && addr[3] == 255)
                return false;
            // multicast 224.0.0.0 - 239.255.255.255
            if ((addr[0] & 0xF0) == 0xE0)
                return false;
            // 169.254.0.0 APIPA (RFC3927)
            if (addr[0] == 169 && addr[1] == 254)
                return false;
            return true;
        }

        /// <summary>
        /// Expects sixteen bytes. It rejects ff00::/8, fe80::/10 (the first byte is 0xFE and the
        /// top two bits of the second are 10), 2001::/16, 2002::/16, and the unspecified and
        /// loopback addresses.
        /// </summary>
        private static Boolean IsIP6Routeable(byte[] addr)
        {
            // multicast
            if (addr[0] == 255)
                return false;
            // link local
            if (addr[0] == 254 && ((addr[1] & 0xC0) == 0x80))
                return false;
            // 2001::/16
            if (addr[0] == 0x20 && addr[1] == 0x01)
                return false;
            // 2002::/16
            if (addr[0] == 0x20 && addr[1] == 0x02)
                return false;
            // skip :: and ::1
            int i = 0;
            // i ends as the count of leading zero bytes. A value of 16 means ::, and 15 with a
            // last byte of 1 means ::1.
            for (; i < 16; i++)
            {
                if (addr[i] != 0)
                {
                    break;
                }
            }
            if (i == 16 || (i == 15 && addr[15] == 1))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The 4-byte header holds the type in byte 0 (not checked here), the subtype in byte 1 and
        /// a big-endian payload length in bytes 2-3. With checkHeader the declared length must
        /// match exactly; for example, bytes 0 and 10 require len 14. Without it, the payload is
        /// taken to be the rest of the buffer. Reassembled fragments use that path because their
        /// length bytes are zeroed.
        /// </summary>
        public void HandleControlPacket(byte[] packet, int len, Boolean checkHeader = false)
        {
            if (len < CTRL_MSG_HDR_SIZE)
            {
                return;
            }

            int message_len;
            if (checkHeader)
            {
                message_len = packet[2] * 256 + packet[3];
                if (CTRL_MSG_HDR_SIZE + message_len != len)
                {
                    Log.Info(_debugName.CreateCallerLog("Invalid control packet."));
                    return; // invalid packet
                }
            }
            else
            {
                message_len = len - CTRL_MSG_HDR_SIZE;
            }

            switch (packet[1])
            {
                default: //unknown message type, ignore
                    return;
                case VpnSubTypeReady:
                    Log.Debug(_debugName.CreateCallerLog("READY"));
                    this._proxyVpnDevice.SetSiteStatus(this.Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Up, VpnErrorCode.None);
                    break;
                case VpnSubTypePing:
                    Log.Debug(_debugName.CreateCallerLog("PING"));
                    // The PONG reuses the caller's buffer in place. Only the subtype byte changes,
                    // and the same number of bytes is written back on the tunnel.
                    packet[1] = VpnSubTypePong;
                    SslWrapper.shim_write(_tunnel, packet, len, 0);
                    Log.Debug(_debugName.CreateCallerLog("Sent PONG back"));
                    break;
                case VpnSubTypePong:
                    Log.Debug(_debugName.CreateCallerLog("PONG"));
                    break;
                case VpnSubTypeRulesInPlace:
                    Log.Debug(_debugName.CreateCallerLog("RULES"));
                    if (_tunnelRulesReady == false)
                    {
                        // The flag stays set until CloseTunnel clears it.
                        _tunnelRulesReady = true;
                    }
                    break;
                case VpnSubTypeJsonRpc:
                    Log.Debug(_debugName.CreateCallerLog("JSONRPC"));
                    // The payload starts with one compression byte, so fewer than two bytes means
                    // there is no message text after it.
                    if (message_len < 2)
                    {
                        Log.Debug(_debugName.CreateCallerLog("Empty JSONRPC Packet."));
                        break;
                    }

                    byte compression = packet[CTRL_MSG_HDR_SIZE];
                    Log.Debug(_debugName.CreateCallerLog($"Compression '{compression}'"));
                    var data = packet;
                    var pos = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                    // This drops the compression byte from the count, leaving message_len as the
                    // size of the data that starts at pos.
                    message_len--;
                    switch (compression)
                    {
                        default:
                            Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                            return;
                        case Uncompressed:
                            break;
                        case ZlibCompression:
                            Log.Debug(_debugName.CreateCallerLog("Got compressed SendTo"));
                            // The output buffer is 64 times the compressed size; for example, 200
                            // compressed bytes get a 12800-byte buffer. shim_unpack returns the
                            // decoded length, or a negative value on failure, and the message is
                            // then dropped.
                            var unpackedData = new byte[message_len * 64];
                            message_len = SslWrapper.shim_unpack(compression, data, pos, message_len, unpackedData, unpackedData.Length);
                            if (message_len < 0)
                            {
                                Log.Debug(_debugName.CreateCallerLog("Failed to unpack SendTo"));
                                return;
                            }
                            data = unpackedData;
                            pos = 0;
                            break;
                    }
                    // The decoded bytes are read as UTF-8 text and forwarded with this site's
                    // name. An unknown compression byte has already returned, so such messages are
                    // never forwarded.
                    _proxyVpnDevice.SendTo(Name, Encoding.UTF8.GetString(data, pos, message_len));
                    break;
                case VpnSubTypeRoutes:
                case VpnSubTypeExcludedRoutes:
                    {
                        Log.Debug(_debugName.CreateCallerLog("ROUTES"));
                        // When entitlement-based routing is off, both route subtypes are ignored
                        // and the dynamic route lists keep their previous contents.
                        if (EntitlementBasedRouting == false)
                        {
                            // skip processing
                            break;
                        }
                        // An empty payload counts as uncompressed with zero data bytes. That
                        // yields an empty list, and UpdateDynamicRoutes then removes every dynamic
                        // route of that kind.
                        byte routeCompression = (message_len > 0) ? packet[CTRL_MSG_HDR_SIZE] : (byte)0;
                        Log.Debug(_debugName.CreateCallerLog($"Compression '{routeCompression}'"));
                        var routeData = packet;
                        var routePos = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                        var routeLen = message_len > 0 ? message_len - CTRL_COMPRESSION_HDR_SIZE : 0;
                        switch (routeCompression)
                        {
                            default:
                                Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                                return;
                            case Uncompressed:
                                break;
                            case ZlibCompression:
                                Log.Debug(_debugName.CreateCallerLog("Got compressed routes"));
                                var unpackedRouteData = new byte[routeLen * 64];
                                routeLen = SslWrapper.shim_unpack(routeCompression, routeData, routePos,
                                    routeLen, unpackedRouteData, unpackedRouteData.Length);
                                if (routeLen < 0)
                                {
                                    Log.Debug(_debugName.CreateCallerLog("Failed to unpack routes"));
                                    return;
                                }
                                routeData = unpackedRouteData;
                                routePos = 0;
                                break;
                        }
                        var routes = new List<string>();
                        int endpos = routeLen + routePos;
                        while(routePos < endpos)
                        {
                            // IP type and prefix
                            if (routePos + 2 > endpos)
                            {
                                Log.Debug(_debugName.CreateCallerLog($"Short route data in ROUTES message, {routePos}/{endpos}"));
                                break;
                            }
                            byte addrfam = routeData[routePos];
                            int prefix = routeData[routePos+1];
                            routePos += 2;

                            string newroute = null;
                            if (addrfam == IpRouteInet4 && prefix <= 32)
                            {
                                if (routePos + 4 > endpos)
                                {
                                    Log.Debug(_debugName.CreateCallerLog($"Short IPv4 route data in ROUTES message, {routePos}/{endpos}"));
                                    break;
                                }
                                byte[] ip = new byte[4];
                                Array.Copy(routeData, routePos, ip, 0, ip.Length);
                                if (Ip4 != null && prefix > 0 && IsIP4Routeable(ip))
                                    newroute = new IPAddress(ip)?.ToString() + "/" + prefix.ToString();
                                routePos += 4;
                            }
                            else if (addrfam == IpRouteInet6 && prefix <= 128)
                            {
                                if (routePos + 16 > endpos)
                                {
                                    Log.Debug(_debugName.CreateCallerLog($"Short IPv6 route data in ROUTES message, {routePos}/{endpos}"));
                                    break;
                                }
                                byte[] ip = new byte[16];
                                Array.Copy(routeData, routePos, ip, 0, ip.Length);
                                if (Ip6 != null && prefix > 0 && IsIP6Routeable(ip))
                                    newroute = new IPAddress(ip)?.ToString() + "/" + prefix.ToString();
                                routePos += 16;
                            }
                            else
                            {
                                // An IPv4 prefix above 32 or an IPv6 prefix above 128 also lands
                                // here. Like an unknown family, it ends parsing.
                                Log.Debug(_debugName.CreateCallerLog($"Got illegal address family"));
                                break;
                            }

                            // Duplicate routes within one message are kept only once.
                            if (newroute != null && !routes.Exists(x => x.Equals(newroute)))
                            {
                                routes.Add(newroute);
                                Log.Debug("Got dynamic route: " + newroute);
                            }
                        }
                        // The subtype byte decides which dynamic list the parsed routes replace.
                        UpdateDynamicRoutes(routes, (packet[1] == VpnSubTypeExcludedRoutes));
                    break;
                    }
                case VpnSubTypeFragment:
                    // The fragment payload holds the inner subtype, the compression byte, a
                    // big-endian count of bytes still to follow after this fragment, and then the
                    // data. A payload of six bytes or fewer carries no data, so any reassembly in
                    // progress is discarded.
                    if (message_len <= CTRL_FRAGMENT_HDR_SIZE)
                    {
                        // Too short to be a fragment
                        Log.Debug(_debugName.CreateCallerLog("Too short fragment"));
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        return;
                    }

                    var remainingLen = GetUInt32(packet, CTRL_MSG_HDR_SIZE + 2);
                    var nowLen = (uint)(message_len - CTRL_FRAGMENT_HDR_SIZE);
                    // fragmentPacketPos 0 means no reassembly is in progress, so any fragment that
                    // arrives then starts a new message. Later fragments must repeat the subtype
                    // and compression, fit in the remaining space, and declare a remaining count
                    // equal to what is still missing minus their own data. For example, with a
                    // total of 150000 and 65529 bytes already received, a 65529-byte fragment must
                    // declare 18942. Any mismatch drops the whole reassembly.
                    if (fragmentPacketPos == 0)
                    {
                        // Limits the declared total so the buffer of five header bytes plus data
                        // stays within Array.MaxLength.
                        if (remainingLen > (uint)Array.MaxLength - (CTRL_MSG_HDR_SIZE + 1) - nowLen)
                        {
                            Log.Debug(_debugName.CreateCallerLog("Invalid fragment length"));
                            fragmentPacketPos = 0;
                            fragmentPacket = null;
                            return;
                        }
                        // new fragment message
                        fragmentSubtype = packet[CTRL_MSG_HDR_SIZE];
                        fragmentCompression = packet[CTRL_MSG_HDR_SIZE+CTRL_COMPRESSION_HDR_SIZE];
                        // The total is this fragment's data plus the count declared to follow it.
                        fragmentTotalLength = remainingLen + nowLen;
                        // Socket stream type + total length + variables from this one; grows as fragments arrive
                        fragmentPacket = new byte[CTRL_MSG_HDR_SIZE + 1 + nowLen];
                    }
                    else if (packet[CTRL_MSG_HDR_SIZE] != fragmentSubtype ||
                        packet[CTRL_MSG_HDR_SIZE+CTRL_COMPRESSION_HDR_SIZE] != fragmentCompression ||
                        nowLen > fragmentTotalLength - fragmentPacketPos ||
                        fragmentTotalLength - fragmentPacketPos != remainingLen + nowLen)
                    {
                        Log.Debug(_debugName.CreateCallerLog("Out of order fragment"));

                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        return;
                    }

                    // The buffer starts at the first fragment's size and grows by doubling, capped
                    // at the full size. For example, with a total of 150000 and fragments of
                    // 65529, the buffer starts at 65534 bytes. The second fragment needs 131063
                    // and the buffer grows to min(131068, 150005) = 131068; the third needs 150005
                    // and the buffer grows to exactly that.
                    var neededLen = CTRL_MSG_HDR_SIZE + 1 + (long)fragmentPacketPos + nowLen;
                    if (fragmentPacket.Length < neededLen)
                    {
                        var fullLen = CTRL_MSG_HDR_SIZE + 1 + (long)fragmentTotalLength;
                        Array.Resize(ref fragmentPacket, (int)Math.Max(neededLen, Math.Min((long)fragmentPacket.Length * 2, fullLen)));
                    }
                    Array.Copy(packet, CTRL_MSG_HDR_SIZE+CTRL_FRAGMENT_HDR_SIZE, fragmentPacket, CTRL_MSG_HDR_SIZE + 1 + fragmentPacketPos, nowLen);
                    fragmentPacketPos += nowLen;
                    if (fragmentPacketPos == fragmentTotalLength)
                    {
                        // A 5-byte header is rebuilt in front of the data, putting the compression
                        // byte at offset 4 where the JSON-RPC and route handlers read it. The
                        // length bytes are zero because the total can exceed 16 bits; the
                        // recursive call does not check them.
                        fragmentPacket[0] = VpnTypeCtrl;
                        fragmentPacket[1] = fragmentSubtype;
                        fragmentPacket[2] = fragmentPacket[3] = 0;
                        fragmentPacket[4] = fragmentCompression;

                        HandleControlPacket(fragmentPacket, CTRL_MSG_HDR_SIZE + 1 + (int) fragmentTotalLength);
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                    }
                    break;
                case VpnSubTypeAppHealth:
                    // Health reports are only used when there is another gateway to switch to. The
                    // 9-byte payload's first byte is not read; it is followed by big-endian total
                    // and unhealthy app counts.
                    if (Gateways.Count > 1)
                    {
                        if (message_len == 9)
                        {
                            _currentVpnGateway.AppsTotal = GetUInt32(packet, CTRL_MSG_HDR_SIZE+1);
                            _currentVpnGateway.AppsUnhealthy = GetUInt32(packet, CTRL_MSG_HDR_SIZE+5);
                            _currentVpnGateway.AppsHealthTime = DateTime.Now;

                            Log.Info(_debugName.CreateCallerLog($"[{_currentVpnGateway.Id}] Got AppHealth {_currentVpnGateway.AppsUnhealthy}/{_currentVpnGateway.AppsTotal}"));
                            if (!this.CheckAppHealth())
                            {
                                this._proxyVpnDevice.ReconnectSite(this);
                            }
                        }
                        else
                        {
                            Log.Warn(_debugName.CreateCallerLog($"Bad apphealth message"));
                        }

                    }
                    break;
            }
        }

        /// <summary>
        /// Reports older than 600 seconds are cleared first, so stale unhealthy counts stop
        /// steering PickGateway. Then the method returns false if any gateway not marked dead in
        /// the last 120 seconds has fewer unhealthy apps than the current one. For example, if the
        /// current gateway reports 3 and another reports 1 with no DeadAt, it returns false. The
        /// current gateway never beats itself, since its count is not less than its own.
        /// </summary>
        public bool CheckAppHealth()
        {
            var now = DateTime.Now;

            // Reset any long term stale appcheck data
            foreach (var gw in this.Gateways)
            {
                // MinValue marks a gateway with no report.
                if (gw.AppsHealthTime <= DateTime.MinValue)
                {
                    continue;
                }

                if (now.Subtract(gw.AppsHealthTime).TotalSeconds > 600)
                {
                    Log.Info(_debugName.CreateCallerLog($"Reset AppHealth for gateway with id '{gw.Id}'"));
                    gw.AppsTotal = gw.AppsUnhealthy = 0;
                    gw.AppsHealthTime = DateTime.MinValue;
                }
            }

            foreach (var gw in this.Gateways)
            {
                if (now.Subtract(gw.DeadAt).TotalSeconds > 120 &&
                    gw.AppsUnhealthy < _currentVpnGateway.AppsUnhealthy)
                {
                    Log.Warn(_debugName.CreateCallerLog("Unhealthy gateway detected"));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads four bytes in big-endian order; for example, 0, 0, 1, 2 gives 258.
        /// </summary>
        private uint GetUInt32(byte[] x, int pos)
        {
            return (((uint)x[pos++]) << 24) | (((uint)x[pos++]) << 16) | (((uint)x[pos++]) << 8) | x[pos];
        }

        
        /// <summary>
        /// Diffs the newly received list against the previous one of the same kind. Routes that are
        /// gone are removed from the device; new routes are added unless they were already present
        /// or appear in the static Routes list. Finally the received list becomes the current one.
        /// </summary>
        private void UpdateDynamicRoutes(List<string> routes, bool excluded)
        {
            List<string> curr_routes;

            if (excluded)
                curr_routes = _dynamicExcludedRoutes;
            else
                curr_routes = _dynamicRoutes;

            // Remove Routes
            foreach (var r in curr_routes)
            {
                if (routes.Exists(x => x.Equals(r)))
                    continue;

                Log.Debug(_debugName.CreateCallerLog("Route '" + r + "' was removed, removing from SdpProxy"));
                if (excluded)
                    _proxyVpnDevice.RemoveSiteExcludedRoute(this.ProxySiteId, r);
                else
                    _proxyVpnDevice.RemoveSiteRoute(this.ProxySiteId, r);
            }

            // Add new routes
            foreach (var r in routes)
            {
                // A route already in the static Routes list is not added here, but it is still
                // stored in the dynamic list when that list is replaced at the end.
                if (curr_routes.Exists(x => x.Equals(r)))
                    continue;
                if (Routes.Exists(x => x.Equals(r)))
                    continue;

                Log.Debug(_debugName.CreateCallerLog("Route '" + r + "' was added, updating in SdpProxy"));
                if (excluded)
                    _proxyVpnDevice.AddSiteExcludedRoute(this.ProxySiteId, r);
                else
                    _proxyVpnDevice.AddSiteRoute(this.ProxySiteId, r);
            }

            if (excluded)
                this._dynamicExcludedRoutes = routes;
            else
                this._dynamicRoutes = routes;

        }

        public bool SendTo (string msg)
        {
            // The packet is laid out as the 4-byte header, then the compression byte at offset 4,
            // then the data. The buffer is sized for uncompressed data, and pkt[4] starts as
            // Uncompressed.
            var data = Encoding.UTF8.GetBytes(msg);
            var len = data.Length;
            var pkt = new byte[CTRL_COMPRESSION_HDR_SIZE + CTRL_MSG_HDR_SIZE + len];

            pkt[0] = VpnTypeCtrl;
            pkt[1] = VpnSubTypeJsonRpc;
            pkt[4] = Uncompressed;

            Buffer.BlockCopy(data, 0, pkt, CTRL_COMPRESSION_HDR_SIZE + CTRL_MSG_HDR_SIZE, len);

            // Optimistic Compression, only compress if it's large-ish.
            if (len > 100)
            {
                // Only payloads over 100 bytes are compressed. The packed output goes into the
                // same slot with capacity equal to the original length, so compression is used
                // only when it returns a positive size, which can be no larger than the original.
                var packedLen = SslWrapper.shim_pack(ZlibCompression, data, len, pkt, CTRL_COMPRESSION_HDR_SIZE + CTRL_MSG_HDR_SIZE, len);
                if (packedLen > 0)
                {
                    len = packedLen;
                    pkt[CTRL_MSG_HDR_SIZE] = ZlibCompression; // choose DEFLATE as compression method
                }
            }

            // The payload length in the header includes the compression byte.
            len++; // compression indicator

            bool ok;

            // DTLS messages are not fragmented here. A packet larger than the 16384-byte TLS
            // maximum record plaintext is refused with false.
            if ((len + CTRL_MSG_HDR_SIZE) > TLS_RECORD_SIZE && _currentVpnGateway.Protocol.Equals("dtls"))
            {
                Log.Debug(_debugName.CreateCallerLog($"Packet size too large for DTLS: {len + CTRL_MSG_HDR_SIZE}"));
                return false;
            }
            // A payload that does not fit the 16-bit length field is sent as fragments. The
            // compression byte then travels in every fragment header, so it is removed from len.
            if (len > 65535)
            {
                // fragment
                ok = true;
                var before = 0;
                len--; // The compression indicator is already taken into account in each fragment
                var packet = new byte[MAX_PACKET_SIZE];
                while (before < len)
                {
                    packet[0] = VpnTypeCtrl;
                    packet[1] = VpnSubTypeFragment;
                    // Each fragment's payload is the 6-byte fragment header plus at most 65529
                    // data bytes, which keeps it within 65535.
                    var block = len - before;
                    if (block > MAX_FRAGMENT_DATA_LEN)
                    {
                        block = MAX_FRAGMENT_DATA_LEN;
                    }
                    packet[2] = (byte) ((block + CTRL_FRAGMENT_HDR_SIZE) / 256);
                    packet[3] = (byte) ((block + CTRL_FRAGMENT_HDR_SIZE) % 256);
                    packet[4] = VpnSubTypeJsonRpc;
                    packet[5] = pkt[CTRL_MSG_HDR_SIZE];
                    // after is the number of bytes still to follow and matches the receiver's
                    // remaining count. For example, 100000 data bytes are sent as a block of 65529
                    // declaring 34471, then a block of 34471 declaring 0.
                    var after = len - before - block;
                    packet[6] = (byte) ((after & 0xFF000000) >> 24);
                    packet[7] = (byte) ((after & 0x00FF0000) >> 16);
                    packet[8] = (byte) ((after & 0x0000FF00) >> 8);
                    packet[9] = (byte) ((after & 0x000000FF) >> 0);
                    Array.Copy(pkt, CTRL_COMPRESSION_HDR_SIZE + CTRL_MSG_HDR_SIZE + before, packet, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, block);
                    // A short write stops the loop and returns false. Fragments already written
                    // are not recalled.
                    if (SslWrapper.shim_write(_tunnel, packet, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + block, 0) != (CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + block))
                    {
                        ok = false;
                        break;
                    }

                    before += block;
                }
                }
            else
             {
                 // Writes the big-endian payload length into header bytes 2-3.
                 pkt[2] = (byte)(len / 256); // length' MSB
                 pkt[3] = (byte)(len % 256); // length' LSB
                 ok = SslWrapper.shim_write(_tunnel, pkt, CTRL_MSG_HDR_SIZE + len, 0) == (CTRL_MSG_HDR_SIZE + len);
             }

            return ok;
        }

        private string _currentHost;
        private string _currentIP;
        /// <summary>
        /// The native tunnel handle; 0 means no tunnel is open.
        /// </summary>
        private uint _tunnel;
        private const string _debugName = "VPN Proxy Site";
        private VpnGateway _currentVpnGateway;
        private Boolean _tunnelRulesReady;
        private ProxyVpnDevice _proxyVpnDevice;
        private const byte VpnSubTypeReady = 0;
        private const byte VpnSubTypeStatistics = 1;
        private const int CTRL_MSG_HDR_SIZE = 4;
        private const int CTRL_COMPRESSION_HDR_SIZE = 1;
        private const int CTRL_FRAGMENT_HDR_SIZE = 6;
        private const int TLS_RECORD_SIZE = 16384;
        /// <summary>
        /// 65535 minus the 6-byte fragment header.
        /// </summary>
        private const int MAX_FRAGMENT_DATA_LEN = 65529;
        /// <summary>
        /// The 4-byte header plus the largest 16-bit payload.
        /// </summary>
        private const int MAX_PACKET_SIZE = 65539;
        private const byte VpnTypeCtrl = 250;
        private const byte VpnSubTypePing = 2;
        private const byte VpnSubTypePong = 3;
        private const byte VpnSubTypeRulesInPlace = 4;
        private const byte VpnSubTypeRoutes = 5;
        private const byte VpnSubTypeIpStates = 6;
        private const byte VpnSubTypeJsonRpc = 7;
        private const byte VpnSubTypeFragment = 8;
        private const byte VpnSubTypeAppHealth = 9;
        private const byte VpnSubTypeExcludedRoutes = 10;
        private const byte Uncompressed = 0;
        private const byte ZlibCompression = 2;
        private const byte IpRouteInet4 = 4;
        private const byte IpRouteInet6 = 6;
        /// <summary>
        /// Holds the reassembly state for one fragmented control message. Every error path and
        /// completed dispatch sets fragmentPacket back to null and fragmentPacketPos back to 0.
        /// </summary>
        private byte[] fragmentPacket;
        private uint fragmentPacketPos;
        private uint fragmentTotalLength;
        private byte fragmentSubtype;
        private byte fragmentCompression;
        /// <summary>
        /// These lists hold the routes from the last ROUTES and EXCLUDED ROUTES messages.
        /// UpdateDynamicRoutes replaces them as a whole.
        /// </summary>
        private List<string> _dynamicRoutes;
        private List<string> _dynamicExcludedRoutes;
    }
}
