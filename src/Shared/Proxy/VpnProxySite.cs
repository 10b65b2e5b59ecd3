/*
 * Manages one VPN site's tunnel and the control protocol that runs over it. Connect picks a
 * gateway by weight and app health, resolves its host and opens a TLS or DTLS tunnel through the
 * native OpenSSL shim, then resends any cached login tokens. Outgoing JSON-RPC text goes through
 * SendTo, which caches tokens and then frames, compresses or fragments the message. Incoming
 * control frames go through HandleControlPacket, which answers pings, reassembles fragments,
 * decompresses JSON-RPC and forwards it to the device, applies entitlement-based routes, and
 * tracks app health, which can ask the device to reconnect. Connect must run before the other two,
 * since they use the chosen gateway and the tunnel handle. Fragment reassembly state lives in
 * fields between calls.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using StreamJsonRpc;
using Shared.Vpn;
using Shared.Openssl;
using Shared.Utility;
using Shared.Debug;
using Shared.Extensions;
using System.Runtime;
using System.Runtime.Serialization;

namespace Shared.Proxy
{
    /// <summary>
    /// Only the members marked DataMember are serialized; tunnel, token, route and fragment state
    /// stay local to the live object.
    /// </summary>
    [DataContract]
    public class VpnProxySite
    {
        private const string _debugName = "VPN Proxy Site";

        /// <summary>
        /// Every control frame starts with this header; the 16-bit length is big-endian and counts
        /// the bytes after the header.
        /// </summary>
        const int CTRL_MSG_HDR_SIZE = 4; // [VpnTypeCtrl:1,SubType:1,Len:2]
        const int CTRL_COMPRESSION_HDR_SIZE = 1; // [Compression:1]
        /// <summary>
        /// Follows the 4-byte control header; Total_Len holds the payload bytes still to come after
        /// this fragment, not the whole message size.
        /// </summary>
        const int CTRL_FRAGMENT_HDR_SIZE = 6; // [VpnTypeCtrl:1,SubTypeFragment:1,Len:2,Total_Len:4]

        const int TLS_RECORD_SIZE = 16 * 1024;          // TLS record length
        /// <summary>
        /// 65535 - 6 = 65529 data bytes, so a fragment's 16-bit length field (data plus 6-byte
        /// fragment header) never exceeds 65535.
        /// </summary>
        const int MAX_FRAGMENT_DATA_LEN = ((1 << 16) - 1) - (4 + 2);      // Max tls message length - header  
        /// <summary>
        /// 65539 bytes: the largest length field value plus the 4-byte control header, the size of
        /// the buffer each outgoing fragment is built in.
        /// </summary>
        const int MAX_PACKET_SIZE = (1 << 16) - 1 + 4;                    // Max TLS message length + header

        /// <summary>
        /// First byte of every control frame this class builds; the second byte is one of the
        /// subtypes below.
        /// </summary>
        const byte VpnTypeCtrl = 250;
        const byte VpnSubTypeReady = 0;
        const byte VpnSubTypeStatistics = 1;
        const byte VpnSubTypePing = 2;
        const byte VpnSubTypePong = 3;
        const byte VpnSubTypeRulesInPlace = 4;
        const byte VpnSubTypeRoutes = 5;
        const byte VpnSubTypeIpStates = 6;
        const byte VpnSubTypeJsonRpc = 7;
        const byte VpnSubTypeFragment = 8;
        const byte VpnSubTypeAppHealth = 9;
        
        const byte Uncompressed = 0;
        const byte ZlibCompression = 2;

        const byte IpRouteInet4 = 4;
        const byte IpRouteInet6 = 6;

        VpnGateway _currentVpnGateway;

        string _currentHost;
        string _currentIP;
        /// <summary>
        /// Native tunnel handle from shim_connect; IntPtr.Zero means no open tunnel, and SendTo
        /// skips writing in that case.
        /// </summary>
        IntPtr _tunnelCtx = IntPtr.Zero;
        bool _tunnelRulesReady;

        /// <summary>
        /// Routes received in the last ROUTES message; UpdateDynamicRoutes replaces this list
        /// wholesale rather than editing it.
        /// </summary>
        List<string> _dynamicRoutes = new List<string>();

        private int _protocolVersion;

        /// <summary>
        /// Tokens from the last login or update-tokens message sent through SendTo, kept so a new
        /// tunnel can be re-authenticated; null means never received.
        /// </summary>
        private string _entitlementToken = null;
        private string _claimsToken = null;
        private string _untrustedClaimsToken = null;
        private int _tokenVersion = 0;

        ProxyVpnDevice _vpn;

        public List<string> DynamicRoutes
        {
            get
            {
                return _dynamicRoutes;
            }
        }

        [DataMember]
        public string Name { get; }

        [DataMember(EmitDefaultValue = false)]
        public string Ip4 { get; }

        [DataMember(EmitDefaultValue = false)]
        public string Ip6 { get; }

        [DataMember]
        public List<string> Routes { get; }

        [DataMember]
        public List<VpnGateway> Gateways { get; }

        [DataMember]
        public List<string> ExcludedRoutes { get; }

        [DataMember]
        public Shared.Client.Spa.SpaConfigWithMode SpaConfigWithMode { get; }

        [DataMember]
        public bool EntitlementBasedRouting { get; }

        public IntPtr TunnelContext => _tunnelCtx;

        /// <summary>
        /// Reassembly state for VpnSubTypeFragment: bytes received so far, expected payload total,
        /// and the inner subtype and compression byte from the first fragment; every error path
        /// resets position and buffer.
        /// </summary>
        uint fragmentPacketPos = 0;
        uint fragmentTotalLength = 0;
        byte fragmentSubtype = 0;
        byte fragmentCompression = 0;
        byte[] fragmentPacket;

        [DataMember]
        public long ProxySiteId { get; set; }

        /// <summary>
        /// Copies the site's configuration; ProxySiteId starts at -1 and is set later by the owner
        /// before route changes are reported to the device.
        /// </summary>
        public VpnProxySite(VpnSite site, ProxyVpnDevice vpn)
        {
            Name = site.Name;
            Ip4 = site.Ip4;
            Ip6 = site.Ip6;
            Routes = site.Routes;
            Gateways = site.Gateways;
            ExcludedRoutes = site.ExcludedRoutes;
            SpaConfigWithMode = site.SpaConfigWithMode;
            EntitlementBasedRouting = site.EntitlementBasedRouting;
            _tunnelRulesReady = false;

            ProxySiteId = -1;

            _vpn = vpn;
        }

        /// <summary>
        /// Returns a literal IP unchanged; otherwise resolves the name and picks one address at
        /// random, so repeated connects can land on different addresses. Returns "" on socket or IO
        /// errors.
        /// </summary>
        private string Lookup(string host)
        {
            IPAddress ipaddr;
            if (IPAddress.TryParse(host, out ipaddr))
                return host;
            try
            {
                IPHostEntry addrList;
                Url.DNSLookup.Resolve(host, 10, out addrList);
                Random random = new Random();
                return addrList.AddressList[random.Next(0, addrList.AddressList.Length)].ToString();
            }
            catch (SocketException e)
            {
                OpenSslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
                return "";
            }
            catch (AggregateException errors)
            {
                // Handle rethrows, wrapped in a new AggregateException, any inner exception for
                // which the callback returns false, so only socket failures are swallowed here.
                errors.Handle(e =>
                {
                    if (e is SocketException)
                    {
                        OpenSslWrapper.shim_log_device($"lookup of {host} failed: {e.Message}");
                        return true; // errors handled
                    }
                    return false; // re-throw the error
                });
                return "";
            }
            catch (IOException e)
            {
                OpenSslWrapper.shim_log_device($"lookup of {host} failed: {e.Message}");
                return "";
            }
        }

        /// <summary>
        /// Parses the outgoing message as JSON and, only for login and update-tokens, updates the
        /// cached tokens. A missing token keeps its old value, so a partial update does not erase
        /// others. Any parse error is logged and ignored so sending proceeds.
        /// </summary>
        private void UpdateCachedTokens(string msg)
        {
            try
            {
                dynamic json = JsonConvert.DeserializeObject(msg);

                string method = (string)json["method"];
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Method: " + method));

                if (method != "login" && method != "update-tokens")
                {
                    return; // only cache on extend-tokens and login since they include tokens
                }

                dynamic param = json["params"]; 
                _entitlementToken = (string)param["entitlementToken"] ?? _entitlementToken;
                _claimsToken = (string)param["claimsToken"] ?? _claimsToken;
                _untrustedClaimsToken = (string)param["untrustedClaimsToken"] ?? _untrustedClaimsToken;

                if (param["version"] != null)
                {
                    _tokenVersion = (int)param["version"];
                }

                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Updated"));
            }
            catch (Exception e)
            {
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"UpdateCachedTokens, got exception: '${e}'"));
            }
        }

        /// <summary>
        /// Sends a login request built from cached tokens; does nothing when no token is cached.
        /// cache is false so the resend does not feed back into UpdateCachedTokens.
        /// </summary>
        private void ResendCachedTokens()
        {
            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Resending cached tokens"));

            var paramObj = new JObject();

            if (_entitlementToken != null)
            {
                paramObj.Add("entitlementToken", _entitlementToken);
            }
            
            if (_claimsToken != null)
            {
                paramObj.Add("claimsToken", _claimsToken);
            }
            
            if (_untrustedClaimsToken != null)
            {
                paramObj.Add("untrustedClaimsToken", _untrustedClaimsToken);
            }

            if (paramObj.Count > 0)
            {
                if (_tokenVersion > 0)
                {
                    paramObj.Add("version", _tokenVersion);
                }

                var login = new JObject
                {
                    ["jsonrpc"] = "2.0",
                    ["method"] = "login",
                    ["params"] = paramObj,
                    ["id"] = 13377331 // special id for us to just ignore the replies when they come.
                };

                SendTo(login.ToString(), cache: false);
            }
        }

        private void ResetCachedTokens()
        {
            _entitlementToken = null;
            _claimsToken = null;
            _untrustedClaimsToken = null;
            _tokenVersion = 0;
        }

        /// <summary>
        /// Weighted random choice among gateways not marked dead in the last 30 seconds and having
        /// the fewest unhealthy apps. Example: eligible weights 1 and 3 give weightTotal 4 and rval
        /// in 0..3; rval 0 returns the first, 1 to 3 the second. Gateways must be non-empty because
        /// Min throws on an empty sequence.
        /// </summary>
        private VpnGateway PickGateway()
        {
            uint minUnhealthy = Gateways.Min(gw => gw.AppsUnhealthy);
            int weightTotal = 0;
            foreach(var gw in Gateways)
            {
                // A gateway that failed to connect within the last 30 seconds is skipped; DeadAt
                // is MinValue for a gateway that never failed.
                if ((DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30) &&
                    (gw.AppsUnhealthy <= minUnhealthy))
                    weightTotal += gw.Weight;
            }
            if (weightTotal > 0) 
            {
                Random r = new Random();
                int rval = r.Next(0, weightTotal);

                // Second pass walks the same eligible set in the same order, summing weights until
                // the running total passes rval.
                weightTotal = 0;
                foreach(var gw in Gateways)
                {
                    if ((DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30) &&
                        (gw.AppsUnhealthy <= minUnhealthy))
                    {
                        weightTotal += gw.Weight;
                        if (weightTotal > rval)
                            return gw;
                    }
                }
            }
            
            // Fall back to highest priority (ie. probably waiting ~30s)
            VpnGateway gateway = null;
            // When no gateway qualified: if every gateway reports unhealthy apps, take the one
            // with the fewest; otherwise take the one that has been dead the longest (earliest
            // DeadAt). Ties keep the first in list order.
            if (minUnhealthy != 0) 
            {
                gateway = Gateways.Aggregate(gateway, (best, next) => 
                    (best == null || best.AppsUnhealthy > next.AppsUnhealthy) ? next : best,
                    (best) => best);
            }
            else
            {
                gateway = Gateways.Aggregate(gateway, (best, next) => 
                    (best == null || best.DeadAt > next.DeadAt) ? next : best,
                    (best) => best);
            }
            
            return gateway;
        }

        /// <summary>
        /// Returns the shim's error code; on failure the gateway is marked dead so PickGateway
        /// avoids it for 30 seconds, and the site is reported Down.
        /// </summary>
        public SslErrorCode Connect(string p12, string ca)
        {

            _currentVpnGateway = PickGateway();
            // Clears the chosen gateway's health and dead mark so stale values from an earlier
            // session do not count against it.
            _currentVpnGateway.AppsTotal = 0;
            _currentVpnGateway.AppsUnhealthy = 0;
            _currentVpnGateway.AppsHealthTime = DateTime.MinValue;
            _currentVpnGateway.DeadAt = DateTime.MinValue;

            _currentIP = Lookup(_currentVpnGateway.Hostname);
            // An empty host means the gateway was given as a literal IP, so no host name is passed
            // to the shim. If the lookup failed, the IP is "" and the name is kept.
            _currentHost = (_currentIP != _currentVpnGateway.Hostname) ? _currentVpnGateway.Hostname : "";

            Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Connecting to Site '{Name}' using {_currentHost}:{_currentVpnGateway.Port} ({_currentIP}) with {_currentVpnGateway.Protocol}."));

            OpenSslError osslError;
            _tunnelCtx = OpenSslWrapper.shim_connect(Name, 
                                                    _currentHost, 
                                                    _currentIP, 
                                                    (int)_currentVpnGateway.Port, 
                                                    30, 
                                                    true, 
                                                    _currentVpnGateway.Protocol.Equals("dtls"), 
                                                    p12, 
                                                    ca,
                                                    SpaConfigWithMode?.Mode.ToLower(),
                                                    SpaConfigWithMode?.Name,
                                                    SpaConfigWithMode?.Key,
                                                    Shared.Utility.Version.ApplicationVersion.Current().Version,
                                                    out osslError);

            if (_tunnelCtx == IntPtr.Zero || osslError.error_code != SslErrorCode.NO_ERROR)
            {
                _currentVpnGateway.DeadAt = DateTime.Now;
                _vpn.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, osslError.error_code, 0);
                Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Connection to {_currentHost} ({_currentIP}) failed: {osslError.error_code} - {osslError.error_text}"));
                // The shim can return a handle together with an error; that handle is released
                // here so no half-open tunnel stays referenced.
                if (_tunnelCtx != IntPtr.Zero)
                {
                    OpenSslWrapper.shim_disconnect(_tunnelCtx);
                    _tunnelCtx = IntPtr.Zero;
                }
            }
            else
            {
                _protocolVersion = OpenSslWrapper.shim_get_protocol_version(_tunnelCtx);

                // A new tunnel starts unauthenticated, so cached tokens are replayed before the
                // site is reported Connected.
                ResendCachedTokens();

                _vpn.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Connected, SslErrorCode.NO_ERROR, _protocolVersion);
                Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Connection opened with {_currentHost} ({_currentIP})"));
            }

            return osslError.error_code;
        }

        /// <summary>
        /// Only clears the cached tokens; the tunnel stays open until CloseTunnel is called.
        /// </summary>
        public void Logout()
        {
            if (_tunnelCtx != IntPtr.Zero)
            {
                Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Logging out from Site '{Name}'"));
            }

            ResetCachedTokens();
        }

        /// <summary>
        /// The rules-ready flag is cleared on every call, even when no tunnel is open.
        /// </summary>
        public void CloseTunnel(bool sendStatus = true)
        {
            if (sendStatus)
            {
                _vpn.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, SslErrorCode.NO_ERROR, 0);
            }
            _tunnelRulesReady = false;

            if (_tunnelCtx == IntPtr.Zero)
                return;
            Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Closing VpnTunnel from Site '{Name}'"));
            // The field is cleared before the native disconnect so later SendTo calls see no
            // tunnel instead of using a handle being torn down.
            var ctx = _tunnelCtx;
            _tunnelCtx = IntPtr.Zero;
            OpenSslWrapper.shim_disconnect(ctx);
        }

        /// <summary>
        /// addr must hold 4 bytes; rejects 0/8, loopback, broadcast, multicast and link-local as
        /// listed.
        /// </summary>
        static bool IsIP4Routeable(byte[] addr)
        {
            return (
                addr[0] != 0 &&                                        // 0.0.0.0/8
                addr[0] != 127 &&                                      // 127.0.0.0/8
                !(addr[0] == 255 && addr[1] == 255 && addr[2] == 255 && addr[3] == 255) && // 255.255.255.255/32
                (addr[0] & 0xf0) != 224 && // 224.0.0.0/4
                !(addr[0] == 169 && addr[1] == 254) // 169.254.0.0/16
            );
        }

        /// <summary>
        /// addr must hold 16 bytes. Beyond the listed prefixes it also rejects addresses starting
        /// 2001 or 2002 (first bytes 0x20 0x01 or 0x20 0x02).
        /// </summary>
        static bool IsIP6Routeable(byte[] addr)
        {
            // Is routeable: not ff00::/8, fe80::/10, ::/128, ::1/128
            if (addr[0] == 255 || (addr[0] == 254 && ((addr[1] & 0xc0) == 128)))
                return false;
            if (addr[0] == 32 && (addr[1] == 1 || addr[1] == 2))
                return false;
            int i;
            for (i = 0; i < 16; i++)
                if (addr[i] != 0)
                    break;
            // i reaches 16 only for the all-zero address; i == 15 with last byte 1 is ::1.
            if (i == 16 || (i == 15 && addr[15] == 1))
                return false;
            return true;
        }


        /// <summary>
        /// With checkHeader the big-endian length must match exactly, e.g. bytes 0x01 0x2C give
        /// plen 300 and require len 304. Without it plen is taken from len, which is how
        /// reassembled fragments (length bytes zero) are handled. Frames shorter than the header
        /// are dropped.
        /// </summary>
        public void HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
        {
            int plen;
            if (len < 4)
                return;

            if (checkHeader)
            {
                plen = (packet[2] * 256) + packet[3];
                if (4 + plen != len)
                {
                    Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Invalid control packet."));
                    return;
                }
            }
            else
            {
                plen = len - 4;
            }

            switch (packet[1])
            {
                case VpnSubTypeReady:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "READY"));
                    _vpn.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Up, SslErrorCode.NO_ERROR, _protocolVersion);
                    break;

                case VpnSubTypeIpStates:
                    break;

                case VpnSubTypePing:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "PING"));
                    // The pong reuses the caller's buffer in place, changing only the subtype
                    // byte, and echoes the full received length.
                    packet[1] = VpnSubTypePong;
                    OpenSslWrapper.shim_write(_tunnelCtx, packet, len, 0);
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Sent PONG back"));
                    break;

                case VpnSubTypePong:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "PONG"));
                    break;

                case VpnSubTypeRulesInPlace:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "RULES"));
                    if (!_tunnelRulesReady)
                    {
                        _tunnelRulesReady = true;
                    }
                    break;

                case VpnSubTypeJsonRpc:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "JSONRPC"));
                    // Payload must hold the compression byte plus at least one byte of text.
                    if (plen < 2)
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Empty JSONRPC Packet."));
                        break;
                    }

                    byte compression = packet[CTRL_MSG_HDR_SIZE];
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Compression '{compression}'"));

                    byte[] unpacked = packet;
                    int unpackedPos = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                    // plen now counts only the text bytes after the compression byte.
                    plen -= 1;

                    if (compression == ZlibCompression)
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Got compressed SendTo"));
                        // Output buffer is 64 times the compressed size, e.g. 100 compressed bytes
                        // get 6400; shim_unpack returns the unpacked length or a negative value on
                        // failure.
                        byte[] buf = new byte[plen * 64]; // start with 64x expansion
                        plen = OpenSslWrapper.shim_unpack(compression, unpacked, unpackedPos, plen, buf, buf.Length);
                        if (plen < 0)
                        {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Failed to unpack SendTo"));
                            break;
                        }
                        unpacked = buf;
                        unpackedPos = 0;
                    }
                    else if (compression != Uncompressed)
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Unsupported compression type"));
                        break;
                    }

                    // The decoded UTF-8 text goes to the device tagged with this site's name.
                    _vpn.SendTo(Name, Encoding.UTF8.GetString(unpacked, unpackedPos, plen));
                    break;

                case VpnSubTypeRoutes:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "ROUTES"));
                    if (!EntitlementBasedRouting)
                    {
                        break;
                    }

                    byte type = (plen > 0 ? packet[CTRL_MSG_HDR_SIZE] : Uncompressed);
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Compression '{type}'"));

                    byte[] unpacked2 = packet;
                    int unpackedPos2 = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                    int unpackedLen = (plen > 0 ? (plen - 1) : 0);

                    if (type == ZlibCompression)
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Got compressed routes"));
                        byte[] buf = new byte[unpackedLen * 64]; // start with 64x expansion
                        unpackedLen = OpenSslWrapper.shim_unpack(type, unpacked2, unpackedPos2, unpackedLen, buf, buf.Length);
                        if (unpackedLen < 0)
                        {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Failed to unpack routes"));
                            break;
                        }
                        unpacked2 = buf;
                        unpackedPos2 = 0;
                    }
                    else if (type != Uncompressed)
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Unsupported compression type"));
                        break;
                    }

                    var routes = new List<string>();
                    int p = unpackedLen + unpackedPos2;
                    // A short or unknown entry stops parsing, but the routes read so far are still
                    // passed to UpdateDynamicRoutes and so replace the full previous set.
                    while (unpackedPos2 < p)
                    {
                        if (unpackedPos2 + 2 > p)
                        {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Short route data in ROUTES message, {unpackedPos2}/{p}"));
                            break;
                        }
                        byte af = unpacked2[unpackedPos2];
                        int rlen = unpacked2[unpackedPos2 + 1];
                        unpackedPos2 += 2;
                        string newroute = null;
                        if (af == IpRouteInet4 && rlen < 33)
                        {
                            if (unpackedPos2 + 4 > p)
                            {
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Short IPv4 route data in ROUTES message, {unpackedPos2}/{p}"));
                                break;
                            }
                            byte[] addr = new byte[4];
                            Array.Copy(unpacked2, unpackedPos2, addr, 0, 4);
                            // Entries with prefix length 0, a non-routable address, or a family
                            // the site has no address for are skipped, but their bytes are still
                            // consumed.
                            if (Ip4 != null && rlen > 0 && IsIP4Routeable(addr))
                            {
                                newroute = new IPAddress(addr)?.ToString() + "/" + rlen.ToString();
                            }
                            unpackedPos2 += 4;
                        }
                        else if (af == IpRouteInet6 && rlen < 129)
                        {
                            if (unpackedPos2 + 16 > p)
                            {
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Short IPv6 route data in ROUTES message, {unpackedPos2}/{p}"));
                                break;
                            }
                            byte[] addr = new byte[16];
                            Array.Copy(unpacked2, unpackedPos2, addr, 0, 16);
                            if (Ip6 != null && rlen > 0 && IsIP6Routeable(addr))
                            {
                                newroute = new IPAddress(addr)?.ToString() + "/" + rlen.ToString();
                            }
                            unpackedPos2 += 16;
                        }
                        else
                        {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Got illegal address family"));
                            break;
                        }
                        // Duplicate routes in one message are kept once.
                        if (newroute != null && !routes.Exists(x => x.Equals(newroute)))
                        {
                            routes.Add(newroute);
                            Log.Debug($"Got dynamic route: {newroute}");
                        }
                    }

                    UpdateDynamicRoutes(routes);
                    break;

                // Payload after the control header is [inner subtype:1, compression:1,
                // remaining:4] then data. Fragments must arrive in order; any mismatch drops the
                // partial message.
                case VpnSubTypeFragment:
                    if (plen <= CTRL_FRAGMENT_HDR_SIZE)
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Too short fragment"));
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        break;
                    }

                    uint fragmentTotalLen = GetUInt32(packet, CTRL_MSG_HDR_SIZE + 2);
                    uint fragmentDataLen = (uint)(plen - CTRL_FRAGMENT_HDR_SIZE);

                    // Keeps the announced total plus header within int range so later casts to int
                    // cannot overflow.
                    if ((ulong)fragmentTotalLen + fragmentDataLen > (ulong)(int.MaxValue - (CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE)))
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Too large fragment"));
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        break;
                    }

                    // The first fragment fixes subtype, compression and total (remaining plus this
                    // fragment's data); the buffer starts sized for just this fragment.
                    if (fragmentPacketPos == 0)
                    {
                        fragmentSubtype = packet[CTRL_MSG_HDR_SIZE];
                        fragmentCompression = packet[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE];
                        fragmentTotalLength = (uint)(fragmentTotalLen + fragmentDataLen);
                        fragmentPacket = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentDataLen];
                    }
                    else if (packet[CTRL_MSG_HDR_SIZE] != fragmentSubtype ||
                             packet[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE] != fragmentCompression ||
                            (fragmentTotalLength - fragmentPacketPos) != (fragmentTotalLen + fragmentDataLen))
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Out of order fragment"));
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        break;
                    }

                    // Grow the reassembly buffer as data arrives, up to the announced total length.
                    int fragmentNeeded = (int)(CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentPacketPos + fragmentDataLen);
                    if (fragmentPacket.Length < fragmentNeeded)
                    {
                        int fragmentFull = (int)(CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentTotalLength);
                        // Grows by doubling until past half the full size, then jumps to the full
                        // size. Example: full 200005; after a 65529-byte fragment the buffer is
                        // 65534; the second needs 131063, 65534 is not above 100002, so it doubles
                        // to 131068.
                        int fragmentGrown = (fragmentPacket.Length > fragmentFull / 2) ? fragmentFull : fragmentPacket.Length * 2;
                        Array.Resize(ref fragmentPacket, Math.Max(fragmentNeeded, fragmentGrown));
                    }

                    // Data starts after the control and fragment headers (offset 10) and is placed
                    // after the 5 bytes reserved for the rebuilt header.
                    Array.Copy(packet, (CTRL_MSG_HDR_SIZE +  CTRL_FRAGMENT_HDR_SIZE), fragmentPacket, (CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE) + fragmentPacketPos, fragmentDataLen);
                    fragmentPacketPos += fragmentDataLen;

                    if (fragmentPacketPos == fragmentTotalLength)
                    {
                        // Rebuilds a normal control header around the reassembled payload; the
                        // length bytes stay zero because the recursive call uses len, not the
                        // header.
                        fragmentPacket[0] = VpnTypeCtrl;
                        fragmentPacket[1] = fragmentSubtype;
                        fragmentPacket[2] = fragmentPacket[3] = 0;
                        fragmentPacket[CTRL_MSG_HDR_SIZE] = fragmentCompression;
                        HandleControlPacket(fragmentPacket, (int)(CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentTotalLength));
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                    }
                    break;

                case VpnSubTypeStatistics:
                    break;

                case VpnSubTypeAppHealth:
                    // Health is only tracked when there is another gateway to switch to.
                    if (Gateways.Count > 1) 
                    {
                        // plen 9 is one byte at offset 4, which is not read, then two big-endian
                        // 32-bit counters: total apps at offset 5 and unhealthy apps at offset 9.
                        if (plen == 9) // 4 bytes, netorder
                        {
                            _currentVpnGateway.AppsTotal = GetUInt32(packet, 5);
                            _currentVpnGateway.AppsUnhealthy = GetUInt32(packet, 9);
                            _currentVpnGateway.AppsHealthTime = DateTime.Now;
                            Log.Info(LogExtensions.CreateCallerLog(_debugName, $"[{_currentVpnGateway.Id}] Got AppHealth {_currentVpnGateway.AppsUnhealthy}/{_currentVpnGateway.AppsTotal}"));

                            if (!CheckAppHealth())
                            {
                                _vpn.ReconnectSite(this);
                            }
                        }
                        else
                        {
                            Log.Warn(LogExtensions.CreateCallerLog(_debugName, "Bad apphealth message"));
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// First expires health reports older than 600 seconds, then returns false if any gateway
        /// that has not failed in the last 120 seconds reports fewer unhealthy apps than the
        /// current one. Requires Connect to have set the current gateway.
        /// </summary>
        public bool CheckAppHealth()
        {
            DateTime _now = DateTime.Now;
            foreach(var gateway in Gateways)
            {
                if ((gateway.AppsHealthTime > DateTime.MinValue) && 
                    (_now.Subtract(gateway.AppsHealthTime).TotalSeconds > 600))
                {
                    Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Reset AppHealth for gateway with id '{gateway.Id}'"));
                    gateway.AppsTotal = 0;
                    gateway.AppsUnhealthy = 0;
                    gateway.AppsHealthTime = DateTime.MinValue;
                }
            }

            foreach(var gateway in Gateways)
            {
                if ((_now.Subtract(gateway.DeadAt).TotalSeconds > 120) &&   // Connect/reconnect attempt timeout
                    (gateway.AppsUnhealthy < _currentVpnGateway.AppsUnhealthy)) // And some gateway has better app access
                {
                    Log.Warn(LogExtensions.CreateCallerLog(_debugName, "Unhealthy gateway detected"));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads 4 bytes big-endian, e.g. 00 00 01 02 gives 258; the caller must ensure pos + 3 is
        /// within the array.
        /// </summary>
        private uint GetUInt32(byte[] x, int pos)
        {
            uint y = ((uint) x[pos + 0] << 24) + ((uint) x[pos + 1] << 16) +
                     ((uint) x[pos + 2] << 8) + x[pos + 3];
            return y;
        }

        /// <summary>
        /// Reports to the device each old dynamic route missing from the new list as removed, and
        /// each new route not already dynamic and not among the static Routes as added, then keeps
        /// the new list.
        /// </summary>
        private void UpdateDynamicRoutes(List<string> routes)
        {
            foreach (var route in _dynamicRoutes)
            {
                if (!routes.Exists(x => x.Equals(route)))
                {
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Route '{route}' was removed, removing from SdpProxy"));
                    _vpn.RemoveSiteRoute(ProxySiteId, route);
                }
            }

            foreach (var route in routes)
            {
                if (!_dynamicRoutes.Exists(x => x.Equals(route)) && !Routes.Exists(x => x.Equals(route)))
                {
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Route '{route}' was added, updating in SdpProxy"));
                    _vpn.AddSiteRoute(ProxySiteId, route);
                }
            }

            _dynamicRoutes = routes;
        }

        /// <summary>
        /// Frame is [250, 7, len hi, len lo, compression] then the JSON text. Returns true only
        /// when every write reports the full byte count; false on DTLS size limit, no tunnel or a
        /// short write.
        /// </summary>
        public bool SendTo(string msg, bool cache = true)
        {
            if (cache)
            {
                UpdateCachedTokens(msg);
            }

            byte[] json = Encoding.UTF8.GetBytes(msg);
            int len = json.Length;

            // tmp holds the uncompressed text; compression writes over it in place after the
            // header, with output capped at the original length.
            byte[] tmp = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + len];
            tmp[0] = VpnTypeCtrl;
            tmp[1] = VpnSubTypeJsonRpc;
            tmp[CTRL_MSG_HDR_SIZE] = Uncompressed;
            Buffer.BlockCopy(json, 0, tmp, (CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE), len);

            // Messages of 100 bytes or less are sent uncompressed; compression is only used when
            // shim_pack returns a positive length.
            if (len > 100)
            {
                int ret = OpenSslWrapper.shim_pack(ZlibCompression, json, len, tmp, (CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE), len);
                if (ret > 0)
                {
                    len = ret;
                    tmp[CTRL_MSG_HDR_SIZE] = ZlibCompression;// Compression
                }
            }

            // len now counts the compression byte too, matching the header's length field, e.g. 50
            // bytes of JSON give 51 and a 55-byte frame.
            len += CTRL_COMPRESSION_HDR_SIZE;
            bool multi = false;

            // A DTLS frame larger than one 16 KiB TLS record is refused rather than fragmented.
            if (len + CTRL_MSG_HDR_SIZE > TLS_RECORD_SIZE && _currentVpnGateway.Protocol.Equals("dtls"))
            {
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Packet size too large for DTLS: {len + CTRL_MSG_HDR_SIZE}"));
                return false;
            }

            if (len > (1 << 16) - 1) // Handle large messages splitting into fragments.
            {
                multi = true;
                int offset = 0;
                // Drops the compression byte from the count, so len is payload only; each fragment
                // carries the compression byte in its own header instead.
                len--;
                byte[] ftmp = new byte[MAX_PACKET_SIZE];
                while (offset < len)
                {
                    ftmp[0] = VpnTypeCtrl;
                    ftmp[1] = VpnSubTypeFragment;

                    // Example: a 100000-byte payload goes out as 65529 bytes with remaining 34471,
                    // then 34471 bytes with remaining 0; the receiver derives the total 100000
                    // from the first.
                    int thisLen = len - offset;
                    if (thisLen > MAX_FRAGMENT_DATA_LEN)
                    {
                        thisLen = MAX_FRAGMENT_DATA_LEN;
                    }
                    ftmp[2] = (byte)((thisLen + CTRL_FRAGMENT_HDR_SIZE) / 256);
                    ftmp[3] = (byte)((thisLen + CTRL_FRAGMENT_HDR_SIZE) % 256);
                    ftmp[4] = VpnSubTypeJsonRpc; // original VPN subtype
                    ftmp[5] = ZlibCompression; // compression
                    int remain = len - offset - thisLen;
                    ftmp[6] = (byte)((remain >> 24) & 0xff);
                    ftmp[7] = (byte)((remain >> 16) & 0xff);
                    ftmp[8] = (byte)((remain >> 8) & 0xff);
                    ftmp[9] = (byte)((remain) & 0xff);
                    Array.Copy(tmp, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + offset, ftmp, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, thisLen);

                    int ret = (_tunnelCtx != IntPtr.Zero) ? OpenSslWrapper.shim_write(_tunnelCtx, ftmp, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + thisLen, 0) : -1;
                    if (ret != CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + thisLen)
                    {
                        // A failed or short write aborts the remaining fragments and makes the
                        // call return false.
                        multi = false;
                        break;
                    }

                    offset += thisLen;
                }
            }
            else
            {
                // Length field is big-endian and includes the compression byte.
                tmp[2] = (byte)(len / 256);
                tmp[3] = (byte)(len % 256);
                multi = ((_tunnelCtx != IntPtr.Zero) ? OpenSslWrapper.shim_write(_tunnelCtx, tmp, CTRL_MSG_HDR_SIZE + len, 0) : -1) == CTRL_MSG_HDR_SIZE + len;
            }

            return multi;
        }
    }
}
