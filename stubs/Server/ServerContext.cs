// Stand-in controller and gateways: what every part of the stand-in shares — the configuration, the CA
// (and the next CA) with their keys, certificates issued by the CA, and the HMAC-SHA256 signed tokens.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs.Server
{
    public class ServerContext
    {
        /// <summary>
        /// HMAC key of the tokens, derived from the key of the last CA the stand-in will use (the next CA when there
        /// is one), so tokens stay valid across a restart and rotate-ca.
        /// </summary>
        private readonly byte[] _tokenKey;

        public ServerConfig Config { get; }
        /// <summary>The CA in use, with its private key.</summary>
        public X509Certificate2 Ca { get; private set; }
        /// <summary>The CA that takes over at RotateCa; null when server.json has no next CA.</summary>
        public X509Certificate2 NextCa { get; private set; }
        /// <summary>The controller's TLS certificate, issued by Ca.</summary>
        public X509Certificate2 ServerCertificate { get; private set; }
        /// <summary>Port the controller listens on (the real one when server.json says 0).</summary>
        public int ControllerPort { get; set; }
        /// <summary>Token ids (jti) revoked by an administrator command.</summary>
        public ConcurrentDictionary<string, bool> RevokedTokenIds { get; } = new ConcurrentDictionary<string, bool>();
        /// <summary>Typed commands on standard input: first word → handler getting all words.</summary>
        public ConcurrentDictionary<string, Action<string[]>> Commands { get; } = new ConcurrentDictionary<string, Action<string[]>>();

        public string CaPem => Ca.ExportCertificatePem();
        public string NextCaPem => NextCa?.ExportCertificatePem();
        /// <summary>SHA-256 over the CA's DER, upper-case hex without separators (the profile's form).</summary>
        public string CaFingerprint => Convert.ToHexString(SHA256.HashData(Ca.RawData));
        public string ControllerUrl => $"https://{Config.Host}:{ControllerPort}";
        public string ProfileUrl =>
            $"sdp://{Config.Host}:{ControllerPort}/?fingerprint={CaFingerprint}&provider={Uri.EscapeDataString(Config.IdentityProviders.FirstOrDefault()?.Name ?? "")}";

        public ServerContext(ServerConfig config)
        {
            Config = config;
            if (config.CaFile != null && File.Exists(config.CaFile))
            {
                var saved = X509CertificateLoader.LoadPkcs12CollectionFromFile(config.CaFile, null, X509KeyStorageFlags.Exportable);
                Ca = saved[0];
                NextCa = saved.Count > 1 ? saved[1] : null;
            }
            else
            {
                Ca = CreateCa("Stand-in Controller CA");
                NextCa = config.NextCa ? CreateCa("Stand-in Controller Next CA") : null;
                SaveCa();
            }
            ServerCertificate = IssueServerCertificate(config.Host);
            using var key = (NextCa ?? Ca).GetRSAPrivateKey();
            _tokenKey = HMACSHA256.HashData(Encoding.UTF8.GetBytes("token-signing-key"), key.ExportPkcs8PrivateKey());
        }

        /// <summary>Keeps the CA (and next CA) in Config.CaFile, so clients that pinned it still trust a restarted stand-in.</summary>
        private void SaveCa()
        {
            if (Config.CaFile == null) return;
            var both = new X509Certificate2Collection(Ca);
            if (NextCa != null) both.Add(NextCa);
            File.WriteAllBytes(Config.CaFile, both.Export(X509ContentType.Pkcs12));
        }

        public static void Log(string message)
        {
            Console.WriteLine($"[stand-in] {message}");
        }

        /// <summary>The next CA becomes the CA in use and the controller gets a certificate from it.</summary>
        public void RotateCa()
        {
            if (NextCa == null) return;
            Ca = NextCa;
            NextCa = null;
            ServerCertificate = IssueServerCertificate(Config.Host);
            SaveCa();
        }

        private static X509Certificate2 CreateCa(string name)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            using var ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            return X509CertificateLoader.LoadPkcs12(ca.Export(X509ContentType.Pkcs12), null);
        }

        /// <summary>A TLS server certificate from Ca for the given host names or IP addresses (localhost always added).</summary>
        public X509Certificate2 IssueServerCertificate(params string[] hosts)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest($"CN={hosts.FirstOrDefault() ?? "localhost"}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            foreach (var host in hosts.Append("localhost").Distinct())
            {
                if (System.Net.IPAddress.TryParse(host, out var ip)) names.AddIpAddress(ip);
                else names.AddDnsName(host);
            }
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using var cert = Issue(request);
            return X509CertificateLoader.LoadPkcs12(cert.CopyWithPrivateKey(key).Export(X509ContentType.Pkcs12), null);
        }

        /// <summary>A TLS client (VPN) certificate from Ca for the given public key (PEM); no private key.</summary>
        public X509Certificate2 IssueClientCertificate(string subject, string publicKeyPem)
        {
            using var key = RSA.Create();
            key.ImportFromPem(publicKeyPem);
            var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, false));
            return Issue(request);
        }

        private X509Certificate2 Issue(CertificateRequest request)
        {
            var serial = RandomNumberGenerator.GetBytes(12);
            serial[0] &= 0x7f;
            return request.Create(Ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30), serial);
        }

        /// <summary>True when the certificate chains to the CA in use.</summary>
        public bool IsIssuedByCa(X509Certificate2 certificate)
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(Ca);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            return chain.Build(certificate);
        }

        /// <summary>A JWT (header.payload.signature, base64url) signed with HMAC-SHA256.</summary>
        public string SignToken(JsonObject payload)
        {
            var body = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." +
                       Base64Url(Encoding.UTF8.GetBytes(payload.ToJsonString()));
            return body + "." + Base64Url(HMACSHA256.HashData(_tokenKey, Encoding.UTF8.GetBytes(body)));
        }

        /// <summary>The payload of a token signed here, or null when the signature is wrong, it has expired or it was revoked.</summary>
        public JsonObject ReadToken(string token)
        {
            var payload = ReadSignedToken(token);
            if (payload == null || (long) payload["exp"] < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
            return RevokedTokenIds.ContainsKey((string) payload["jti"]) ? null : payload;
        }

        /// <summary>The payload of a token signed here, expired or revoked alike; null when the signature is wrong.</summary>
        public JsonObject ReadSignedToken(string token)
        {
            var parts = token?.Split('.');
            if (parts == null || parts.Length != 3) return null;
            var signature = Base64Url(HMACSHA256.HashData(_tokenKey, Encoding.UTF8.GetBytes(parts[0] + "." + parts[1])));
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(signature), Encoding.ASCII.GetBytes(parts[2]))) return null;
            return JsonNode.Parse(FromBase64Url(parts[1])).AsObject();
        }

        /// <summary>Claims token: jti, sub (user name), dn, iat, exp, claims (suffixes earned by remedies).</summary>
        public string CreateClaimsToken(UserConfig user, IEnumerable<string> claims)
        {
            return CreateToken(user, Config.TokenLifetimeSeconds, new JsonObject
            {
                ["dn"] = user.Dn,
                ["claims"] = new JsonArray(claims.Distinct().Select(c => (JsonNode) c).ToArray())
            });
        }

        /// <summary>Entitlement token for one site: jti, sub, iat, exp, site (as in server.json, gateways included), entitlements.</summary>
        public string CreateEntitlementToken(UserConfig user, SiteConfig site)
        {
            var siteNode = System.Text.Json.JsonSerializer.SerializeToNode(site, ServerConfig.Json).AsObject();
            siteNode.Remove("entitlements");
            siteNode.Remove("remedies");
            return CreateToken(user, Config.TokenLifetimeSeconds, new JsonObject
            {
                ["site"] = siteNode,
                ["entitlements"] = new JsonArray(site.Entitlements.Select(e => (JsonNode) new JsonObject { ["name"] = e }).ToArray())
            });
        }

        /// <summary>A signed token of the user: the given fields with jti, sub, iat and exp (lifetimeSeconds from now).</summary>
        public string CreateToken(UserConfig user, long lifetimeSeconds, JsonObject fields)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            fields["jti"] = Guid.NewGuid().ToString();
            fields["sub"] = user.Name;
            fields["iat"] = now;
            fields["exp"] = now + lifetimeSeconds;
            return SignToken(fields);
        }

        public static string Base64Url(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] FromBase64Url(string text)
        {
            text = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
        }
    }
}
