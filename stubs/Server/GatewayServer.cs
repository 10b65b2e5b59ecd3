// Stand-in gateways (stubs/Server): a TLS listener for every gateway of the sites in server.json, with a
// server certificate from the stand-in's CA and the client (VPN) certificate checked against that CA.
// On the tunnel it speaks the control frames [250, subtype, len_hi, len_lo] + payload: READY at once,
// ROUTES for entitlement-based sites, PING (closing a tunnel that stops answering PONG), app-health on the
// typed command `app-health <gateway> <total> <unhealthy>`, and JSON-RPC both ways, zlib-compressed
// when large and split into fragments above 64 KiB, the messages handled by a GatewayRpc per tunnel.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Stubs.Server
{
    public class GatewayServer
    {
        public const byte Ctrl = 250, Ready = 0, Ping = 2, Pong = 3, Routes = 5, JsonRpc = 7, Fragment = 8, AppHealth = 9;
        public const byte Uncompressed = 0, Zlib = 2;
        public const int MaxFragmentData = 65535 - 6;

        private readonly ServerContext _context;
        private readonly ConcurrentBag<TcpListener> _listeners = new ConcurrentBag<TcpListener>();

        /// <summary>Open tunnels by gateway name.</summary>
        public ConcurrentDictionary<string, ConcurrentDictionary<GatewayConnection, bool>> Connections { get; } =
            new ConcurrentDictionary<string, ConcurrentDictionary<GatewayConnection, bool>>();

        internal static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(30);

        private GatewayServer(ServerContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Listens for every gateway; a port of 0 takes a free one and writes it back into the
        /// configuration, so entitlement tokens carry it.
        /// </summary>
        public static GatewayServer Start(ServerContext context)
        {
            var server = new GatewayServer(context);
            foreach (var site in context.Config.Sites)
            {
                foreach (var gateway in site.Gateways)
                {
                    var listener = new TcpListener(IPAddress.TryParse(gateway.Host, out var ip) ? ip : IPAddress.Loopback, gateway.Port);
                    listener.Start();
                    gateway.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                    server._listeners.Add(listener);
                    var certificate = context.IssueServerCertificate(gateway.Host);
                    new Thread(() => server.Accept(listener, site, gateway, certificate)) { IsBackground = true }.Start();
                    ServerContext.Log($"Gateway {gateway.Name} of {site.Name}: {gateway.Host}:{gateway.Port}");
                }
            }
            context.Commands["app-health"] = words => server.SendAppHealth(words[1], uint.Parse(words[2]), uint.Parse(words[3]));
            return server;
        }

        public void Stop()
        {
            foreach (var listener in _listeners)
            {
                listener.Stop();
            }
            foreach (var connection in Connections.Values.SelectMany(c => c.Keys))
            {
                connection.Close();
            }
        }

        /// <summary>Tells the client on every tunnel of the gateway how many of its apps are (un)healthy.</summary>
        public void SendAppHealth(string gatewayName, uint total, uint unhealthy)
        {
            var payload = new byte[9];
            WriteUInt32(payload, 1, total);
            WriteUInt32(payload, 5, unhealthy);
            foreach (var connection in Connections.GetOrAdd(gatewayName, _ => new ConcurrentDictionary<GatewayConnection, bool>()).Keys)
            {
                connection.Send(AppHealth, payload);
            }
        }

        private void Accept(TcpListener listener, SiteConfig site, GatewayConfig gateway, X509Certificate2 certificate)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                // After rotate-ca the gateway gets a certificate from the CA now in use.
                if (!_context.IsIssuedByCa(certificate)) certificate = _context.IssueServerCertificate(gateway.Host);
                var current = certificate;
                new Thread(() => Serve(client, site, gateway, current)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client, SiteConfig site, GatewayConfig gateway, X509Certificate2 certificate)
        {
            var stream = new SslStream(client.GetStream(), false);
            GatewayConnection connection = null;
            var connections = Connections.GetOrAdd(gateway.Name, _ => new ConcurrentDictionary<GatewayConnection, bool>());
            try
            {
                stream.AuthenticateAsServer(new SslServerAuthenticationOptions
                {
                    ServerCertificate = certificate,
                    ClientCertificateRequired = true,
                    RemoteCertificateValidationCallback = (sender, cert, chain, errors) => cert is X509Certificate2 c && _context.IsIssuedByCa(c)
                });
                connection = new GatewayConnection(_context, this, client, stream, site, gateway, (X509Certificate2)stream.RemoteCertificate);
                connections[connection] = true;
                ServerContext.Log($"Gateway {gateway.Name}: tunnel from {connection.ClientCertificate.Subject}");
                connection.Send(Ready, Array.Empty<byte>());
                if (site.EntitlementBasedRouting)
                {
                    connection.Send(Routes, Pack(EncodeRoutes(site), 100));
                }
                connection.Run();
            }
            catch (Exception e) when (e is IOException || e is System.Security.Authentication.AuthenticationException || e is ObjectDisposedException || e is System.Text.Json.JsonException || e is InvalidOperationException)
            {
                ServerContext.Log($"Gateway {gateway.Name}: tunnel ended: {e.Message}");
            }
            finally
            {
                if (connection != null)
                {
                    connections.TryRemove(connection, out _);
                    connection.Rpc.Dispose();
                }
                stream.Dispose();
                client.Dispose();
            }
        }

        /// <summary>ROUTES entries: [4 or 6][prefix length][4 or 16 address bytes] per route.</summary>
        private static byte[] EncodeRoutes(SiteConfig site)
        {
            var entries = new MemoryStream();
            foreach (var route in site.Routes)
            {
                var parts = route.Split('/');
                var address = IPAddress.Parse(parts[0]).GetAddressBytes();
                entries.WriteByte((byte)(address.Length == 4 ? 4 : 6));
                entries.WriteByte(byte.Parse(parts[1]));
                entries.Write(address);
            }
            return entries.ToArray();
        }

        /// <summary>[compression] + data, zlib-compressed when longer than threshold and smaller so.</summary>
        internal static byte[] Pack(byte[] data, int threshold)
        {
            if (data.Length > threshold)
            {
                var compressed = new MemoryStream();
                compressed.WriteByte(Zlib);
                using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
                {
                    zlib.Write(data);
                }
                if (compressed.Length < data.Length + 1)
                {
                    return compressed.ToArray();
                }
            }
            return new[] { Uncompressed }.Concat(data).ToArray();
        }

        /// <summary>The data of [compression] + data; null for an unknown compression or bad zlib data.</summary>
        internal static byte[] Unpack(byte compression, byte[] data, int offset, int length)
        {
            if (compression == Uncompressed)
            {
                return data.Skip(offset).Take(length).ToArray();
            }
            try
            {
                var output = new MemoryStream();
                using (var zlib = new ZLibStream(new MemoryStream(data, offset, length), CompressionMode.Decompress))
                {
                    zlib.CopyTo(output);
                }
                return compression == Zlib ? output.ToArray() : null;
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }

        internal static void WriteUInt32(byte[] buffer, int offset, uint value)
        {
            for (int i = 0; i < 4; i++)
            {
                buffer[offset + i] = (byte)(value >> (24 - 8 * i));
            }
        }
    }

    /// <summary>
    /// One client tunnel to a stand-in gateway.
    /// </summary>
    public class GatewayConnection
    {
        private readonly GatewayServer _server;
        private readonly TcpClient _client;
        private readonly SslStream _stream;
        private MemoryStream _fragments;
        private DateTime _lastPong = DateTime.UtcNow;

        public SiteConfig Site { get; }
        public GatewayConfig Gateway { get; }
        public X509Certificate2 ClientCertificate { get; }
        public GatewayRpc Rpc { get; }

        internal GatewayConnection(ServerContext context, GatewayServer server, TcpClient client, SslStream stream, SiteConfig site, GatewayConfig gateway, X509Certificate2 clientCertificate)
        {
            _server = server;
            _client = client;
            _stream = stream;
            Site = site;
            Gateway = gateway;
            ClientCertificate = clientCertificate;
            Rpc = new GatewayRpc(context, site, SendIfOpen);
        }

        public void Close()
        {
            _client.Close();
        }

        public void Send(byte subtype, byte[] payload)
        {
            var packet = new byte[4 + payload.Length];
            packet[0] = GatewayServer.Ctrl;
            packet[1] = subtype;
            packet[2] = (byte)(payload.Length >> 8);
            packet[3] = (byte)payload.Length;
            payload.CopyTo(packet, 4);
            lock (_stream)
            {
                _stream.Write(packet);
                _stream.Flush();
            }
        }

        /// <summary>Sends a JSON-RPC message, compressed above 100 bytes, in fragments above 64 KiB.</summary>
        public void SendJson(string json)
        {
            var packed = GatewayServer.Pack(Encoding.UTF8.GetBytes(json), 100);
            if (packed.Length <= 65535)
            {
                Send(GatewayServer.JsonRpc, packed);
                return;
            }
            lock (_stream)
            {
                for (int offset = 1; offset < packed.Length; offset += GatewayServer.MaxFragmentData)
                {
                    int length = Math.Min(GatewayServer.MaxFragmentData, packed.Length - offset);
                    var fragment = new byte[6 + length];
                    fragment[0] = GatewayServer.JsonRpc;
                    fragment[1] = packed[0];
                    GatewayServer.WriteUInt32(fragment, 2, (uint)(packed.Length - offset - length));
                    Array.Copy(packed, offset, fragment, 6, length);
                    Send(GatewayServer.Fragment, fragment);
                }
            }
        }

        /// <summary>SendJson for the control channel's own messages, which may come after the tunnel ended.</summary>
        private void SendIfOpen(string json)
        {
            try
            {
                SendJson(json);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
        }

        /// <summary>Reads the tunnel until it ends, pinging the client and closing it when PONGs stop.</summary>
        internal void Run()
        {
            using (new Timer(_ => KeepAlive(), null, GatewayServer.PingInterval, GatewayServer.PingInterval))
            {
                var header = new byte[4];
                while (true)
                {
                    _stream.ReadExactly(header);
                    var payload = new byte[header[2] * 256 + header[3]];
                    _stream.ReadExactly(payload);
                    if (header[0] == GatewayServer.Ctrl)
                    {
                        Handle(header[1], payload);
                    }
                }
            }
        }

        private void KeepAlive()
        {
            if (DateTime.UtcNow - _lastPong > 3 * GatewayServer.PingInterval)
            {
                ServerContext.Log($"Gateway {Gateway.Name}: no PONG, closing the tunnel");
                Close();
                return;
            }
            try
            {
                Send(GatewayServer.Ping, BitConverter.GetBytes(DateTime.UtcNow.Ticks));
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
        }

        private void Handle(byte subtype, byte[] payload)
        {
            if (subtype == GatewayServer.Pong)
            {
                _lastPong = DateTime.UtcNow;
            }
            else if (subtype == GatewayServer.JsonRpc && payload.Length > 0)
            {
                Receive(GatewayServer.Unpack(payload[0], payload, 1, payload.Length - 1));
            }
            else if (subtype == GatewayServer.Fragment && payload.Length > 6 && payload[0] == GatewayServer.JsonRpc)
            {
                _fragments = _fragments ?? new MemoryStream();
                _fragments.Write(payload, 6, payload.Length - 6);
                if (payload[2] == 0 && payload[3] == 0 && payload[4] == 0 && payload[5] == 0)
                {
                    var data = _fragments.ToArray();
                    _fragments = null;
                    Receive(GatewayServer.Unpack(payload[1], data, 0, data.Length));
                }
            }
        }

        private void Receive(byte[] json)
        {
            if (json != null)
            {
                Rpc.Receive(Encoding.UTF8.GetString(json));
            }
        }
    }
}
