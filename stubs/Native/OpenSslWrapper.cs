// Stand-in for the native TLS/DTLS tunnel shim (shim_* functions): TLS over TCP with SslStream,
// client certificate from the PKCS#12 (base64) and the server checked against the CA (PEM);
// zlib pack/unpack with System.IO.Compression. DTLS and single-packet authorization are not
// supported: a "dtls" gateway fails to connect, the SPA arguments are ignored.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Shared.Debug;

namespace Shared.Openssl
{
    public static class OpenSslWrapper
    {
        private class Tunnel
        {
            public TcpClient Client;
            public SslStream Stream;
        }

        private static readonly ConcurrentDictionary<long, Tunnel> Tunnels = new ConcurrentDictionary<long, Tunnel>();
        private static long _lastId;

        /// <summary>
        /// The decrypted stream of a tunnel, read by the proxy stand-in; null for an unknown context.
        /// </summary>
        internal static Stream GetStream(IntPtr ctx)
        {
            return Tunnels.TryGetValue((long)ctx, out var tunnel) ? tunnel.Stream : null;
        }

        /// <summary>
        /// Opens a TLS tunnel to ip:port, checking the server against ca and the name host (when
        /// given). Returns the tunnel context, or Zero with the error set.
        /// </summary>
        public static IntPtr shim_connect(string name, string host, string ip, int port, int timeout, bool reserved, bool dtls,
            string p12, string ca, string spaMode, string spaName, string spaKey, string clientVersion, out OpenSslError error)
        {
            error = new OpenSslError { error_code = SslErrorCode.NO_ERROR, error_text = "" };
            X509Certificate2 clientCertificate;
            var caCertificates = new X509Certificate2Collection();
            try
            {
                clientCertificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(p12), null);
            }
            catch (Exception e)
            {
                return Fail(ref error, SslErrorCode.ERR_CONNECT_CLIENT_CERT_ERROR, "client certificate: " + e.Message);
            }
            try
            {
                caCertificates.ImportFromPem(ca);
            }
            catch (Exception e)
            {
                return Fail(ref error, SslErrorCode.ERR_CONNECT_CA_CERT_ERROR, "CA certificate: " + e.Message);
            }
            if (caCertificates.Count == 0)
            {
                return Fail(ref error, SslErrorCode.ERR_CONNECT_CA_CERT_ERROR, "CA certificate: none found");
            }
            if (dtls)
            {
                return Fail(ref error, SslErrorCode.ERR_CONNECT_ERROR, "DTLS is not supported");
            }

            var client = new TcpClient();
            SslErrorCode validationError = SslErrorCode.NO_ERROR;
            try
            {
                if (!client.ConnectAsync(IPAddress.Parse(ip), port).Wait(TimeSpan.FromSeconds(timeout)))
                {
                    throw new TimeoutException("connect timed out");
                }
                var stream = new SslStream(client.GetStream(), false);
                var options = new SslClientAuthenticationOptions
                {
                    TargetHost = host != "" ? host : ip,
                    ClientCertificates = new X509CertificateCollection { clientCertificate },
                    RemoteCertificateValidationCallback = (sender, certificate, chain, errors) =>
                    {
                        validationError = CheckServer(certificate as X509Certificate2, caCertificates, host != "" ? errors : errors & ~SslPolicyErrors.RemoteCertificateNameMismatch);
                        return validationError == SslErrorCode.NO_ERROR;
                    }
                };
                using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(timeout)))
                {
                    stream.AuthenticateAsClientAsync(options, cancel.Token).Wait();
                }
                long id = Interlocked.Increment(ref _lastId);
                Tunnels[id] = new Tunnel { Client = client, Stream = stream };
                return (IntPtr)id;
            }
            catch (Exception e)
            {
                client.Dispose();
                return Fail(ref error, validationError != SslErrorCode.NO_ERROR ? validationError : SslErrorCode.ERR_CONNECT_ERROR,
                    (e is AggregateException ? e.InnerException : e).Message);
            }
        }

        private static SslErrorCode CheckServer(X509Certificate2 certificate, X509Certificate2Collection caCertificates, SslPolicyErrors errors)
        {
            if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
            {
                return SslErrorCode.ERR_CONNECT_NAME_ERROR;
            }
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.AddRange(caCertificates);
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                return certificate != null && chain.Build(certificate) ? SslErrorCode.NO_ERROR : SslErrorCode.ERR_CONNECT_CA_CERT_ERROR;
            }
        }

        private static IntPtr Fail(ref OpenSslError error, SslErrorCode code, string text)
        {
            error.error_code = code;
            error.error_text = text;
            return IntPtr.Zero;
        }

        public static void shim_disconnect(IntPtr ctx)
        {
            if (Tunnels.TryRemove((long)ctx, out var tunnel))
            {
                tunnel.Stream.Dispose();
                tunnel.Client.Dispose();
            }
        }

        /// <summary>
        /// Writes one whole packet; returns len, or -1 when the tunnel is unknown or broken.
        /// </summary>
        public static int shim_write(IntPtr ctx, byte[] buf, int len, int flags)
        {
            if (!Tunnels.TryGetValue((long)ctx, out var tunnel))
            {
                return -1;
            }
            try
            {
                lock (tunnel)
                {
                    tunnel.Stream.Write(buf, 0, len);
                    tunnel.Stream.Flush();
                }
                return len;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                return -1;
            }
        }

        public static int shim_get_protocol_version(IntPtr ctx)
        {
            return Tunnels.TryGetValue((long)ctx, out var tunnel) ? (int)tunnel.Stream.SslProtocol : 0;
        }

        /// <summary>
        /// Compresses src[0..srcLen) with zlib (type 2) into dst at dstOffset; returns the length,
        /// or 0 when it does not fit in dstCapacity, or -1 for another type.
        /// </summary>
        public static int shim_pack(byte type, byte[] src, int srcLen, byte[] dst, int dstOffset, int dstCapacity)
        {
            if (type != 2)
            {
                return -1;
            }
            var output = new MemoryStream();
            using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, true))
            {
                zlib.Write(src, 0, srcLen);
            }
            if (output.Length > dstCapacity)
            {
                return 0;
            }
            output.Position = 0;
            return output.Read(dst, dstOffset, (int)output.Length);
        }

        /// <summary>
        /// Inflates src[srcOffset..srcOffset+srcLen) into dst; returns the length, or -1 on bad
        /// data, another type or output longer than dstCapacity.
        /// </summary>
        public static int shim_unpack(byte type, byte[] src, int srcOffset, int srcLen, byte[] dst, int dstCapacity)
        {
            if (type != 2)
            {
                return -1;
            }
            try
            {
                using (var zlib = new ZLibStream(new MemoryStream(src, srcOffset, srcLen), CompressionMode.Decompress))
                {
                    int total = 0, read;
                    while (total < dstCapacity && (read = zlib.Read(dst, total, dstCapacity - total)) > 0)
                    {
                        total += read;
                    }
                    return zlib.ReadByte() == -1 ? total : -1;
                }
            }
            catch (InvalidDataException)
            {
                return -1;
            }
        }

        public static void shim_log_device(string message)
        {
            Log.Info("[shim] " + message);
        }
    }
}
