// Stand-in controller: the HTTPS REST API the client's controller fetcher calls. Every answer is computed from
// server.json and the request. API version in the Accept header (application/vnd.sdp.v<N>+json); claims token
// in the Authorization header (Bearer). Errors: JSON body {"message": ...} with the status the client maps.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Stubs.Server
{
    public class ControllerService
    {
        private class HttpError : Exception
        {
            public int Status { get; }
            public JsonObject Body { get; }
            public string Location { get; init; }

            public HttpError(int status, string message, JsonObject body = null) : base(message)
            {
                Status = status;
                Body = body ?? new JsonObject();
                Body["message"] = message;
            }
        }

        private readonly ServerContext _context;
        private readonly ConcurrentDictionary<string, bool> _licensedUsers = new ConcurrentDictionary<string, bool>();
        private ServerConfig Config => _context.Config;

        private ControllerService(ServerContext context)
        {
            _context = context;
        }

        /// <summary>Starts listening (HTTPS, certificate from the context's CA) and returns the running application.</summary>
        public static WebApplication Start(ServerContext context)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            var address = Dns.GetHostAddresses(context.Config.Host).OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork).First();
            builder.WebHost.ConfigureKestrel(k => k.Listen(address, context.Config.Port,
                l => l.UseHttps(h => h.ServerCertificateSelector = (_, _) => context.ServerCertificate)));
            var app = builder.Build();
            app.Run(new ControllerService(context).Handle);
            app.StartAsync().Wait();
            context.ControllerPort = new Uri(app.Urls.First()).Port;
            return app;
        }

        private async Task Handle(HttpContext http)
        {
            var request = http.Request;
            object result;
            try
            {
                var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
                var text = form == null ? await new StreamReader(request.Body).ReadToEndAsync() : "";
                var body = text.Length > 0 ? JsonNode.Parse(text).AsObject() : new JsonObject();
                result = request.Path.StartsWithSegments("/saml") ? Saml(form) : Route(request, body);
            }
            catch (HttpError e)
            {
                ServerContext.Log($"{request.Method} {request.Path} → {e.Status} {e.Message}");
                http.Response.StatusCode = e.Status;
                if (e.Location != null) http.Response.Headers.Location = e.Location;
                result = e.Body;
            }
            catch (Exception e) when (e is JsonException || e is FormatException || e is CryptographicException)
            {
                http.Response.StatusCode = 400;
                result = new JsonObject { ["message"] = e.Message };
            }
            switch (result)
            {
                case null:
                    http.Response.StatusCode = 204;
                    break;
                case string html when html.StartsWith("<"):
                    http.Response.ContentType = "text/html";
                    await http.Response.WriteAsync(html);
                    break;
                case string pem:
                    http.Response.ContentType = "application/x-pem-file";
                    await http.Response.WriteAsync(pem);
                    break;
                default:
                    http.Response.ContentType = "application/json";
                    await http.Response.WriteAsync(((JsonNode) result).ToJsonString());
                    break;
            }
        }

        private object Route(HttpRequest request, JsonObject body)
        {
            var match = Regex.Match(request.Headers.Accept.ToString(), @"vnd\.sdp\.v(\d+)\+json");
            var version = match.Success ? int.Parse(match.Groups[1].Value) : 0;
            if (version < 1 || version > Config.ApiVersion)
            {
                throw new HttpError(406, $"API version {version} is not served", new JsonObject { ["maxVersion"] = Config.ApiVersion });
            }
            var path = request.Path.Value;
            switch (request.Method + " " + path)
            {
                case "GET /api/ca":
                    return _context.CaPem;
                case "GET /api/next-ca":
                    SignedInUser(request);
                    return _context.NextCaPem;
                case "GET /api/identity-providers":
                    return new JsonArray(Config.IdentityProviders.Where(p => version >= 4 || p.OnBoarding == null)
                        .Select(p => (JsonNode) new JsonObject { ["id"] = p.Id, ["name"] = p.Name, ["type"] = p.Type }).ToArray());
                case "POST /api/authentication":
                    return SignIn(body);
                case "POST /api/authentication/refresh":
                    var (refreshUser, refreshToken) = SignedInUser(request);
                    if ((long) refreshToken["iat"] <= refreshUser.PasswordChanged) throw new HttpError(401, "The password has changed: sign in again");
                    return new JsonObject { ["claimsToken"] = _context.CreateClaimsToken(refreshUser, Claims(refreshToken)) };
                case "POST /api/authentication/password":
                case "POST /api/authentication/otp":
                    return Remedy(request, body, path.EndsWith("otp"));
                case "POST /api/on-boarding/seed":
                    return Seed(Provider(body).OnBoarding, Authenticate(body));
                case "POST /api/on-boarding":
                    return OnBoard(body);
                case "POST /api/otp/seed":
                    return OtpSeed(request, body);
                case "POST /api/authorization":
                    return Authorize(request);
                case "POST /api/certificate":
                    var (certificateUser, _) = SignedInUser(request);
                    var certificate = _context.IssueClientCertificate(certificateUser.Dn, (string) body["publicKey"]);
                    return new JsonObject { ["certificate"] = certificate.ExportCertificatePem() };
                case "POST /api/device-scripts":
                    SignedInUser(request);
                    return new JsonArray(body["names"].AsArray().Select(n => (string) n).Where(Config.DeviceScripts.ContainsKey)
                        .Select(n => (JsonNode) new JsonObject { ["name"] = n, ["content"] = Config.DeviceScripts[n] }).ToArray());
            }
            if (request.Method == "GET" && path.StartsWith("/api/identity-providers/"))
            {
                var key = Uri.UnescapeDataString(path.Substring("/api/identity-providers/".Length));
                var provider = Config.IdentityProviders.Find(p => p.Name == key || p.Id.ToString() == key);
                return provider == null ? throw new HttpError(404, "No such identity provider") : JsonSerializer.SerializeToNode(provider, ServerConfig.Json);
            }
            throw new HttpError(404, $"No such resource {request.Method} {path}");
        }

        private IdentityProviderConfig Provider(JsonObject body)
        {
            return Config.IdentityProviders.Find(p => p.Name == (string) body["provider"]) ??
                   throw new HttpError(400, $"Unknown identity provider '{body["provider"]}'");
        }

        /// <summary>The first factor of the identity provider named in the request; the user it proves.</summary>
        private UserConfig Authenticate(JsonObject body)
        {
            var provider = Provider(body);
            switch (provider.Type)
            {
                case "Saml":
                    var samlToken = (string) body["samlToken"];
                    if (string.IsNullOrEmpty(samlToken))
                    {
                        throw new HttpError(303, "Sign in at the identity provider")
                            { Location = $"{_context.ControllerUrl}/saml?provider={Uri.EscapeDataString(provider.Name)}" };
                    }
                    return SamlUser(samlToken) ?? throw new HttpError(401, "SAML assertion not accepted");
                case "Certificate":
                    return CertificateUser(body["signedData"]) ?? throw new HttpError(401, "Certificate not accepted");
                default:
                    var user = Config.FindUser((string) body["username"]);
                    return user != null && user.Password == (string) body["password"] ? user : throw new HttpError(401, "Invalid user name or password");
            }
        }

        private UserConfig SamlUser(string samlToken)
        {
            var payload = _context.ReadToken(samlToken);
            return payload != null && payload["saml"] != null ? Config.FindUser((string) payload["sub"]) : null;
        }

        /// <summary>Signed data: {certificate (PEM, issued by the CA), data (unix time, at most 5 minutes old), signature (base64, RSA SHA-256 PKCS#1)}.</summary>
        private UserConfig CertificateUser(JsonNode signedData)
        {
            if (signedData == null) return null;
            var certificate = X509Certificate2.CreateFromPem((string) signedData["certificate"]);
            var data = (string) signedData["data"];
            if (!_context.IsIssuedByCa(certificate) || !long.TryParse(data, out var time) ||
                Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - time) > 300) return null;
            using var key = certificate.GetRSAPublicKey();
            return key.VerifyData(Encoding.UTF8.GetBytes(data), Convert.FromBase64String((string) signedData["signature"]),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                ? Config.FindUser(certificate.GetNameInfo(X509NameType.SimpleName, false))
                : null;
        }

        private (UserConfig, JsonObject) SignedInUser(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            var token = _context.ReadToken(header.StartsWith("Bearer ") ? header.Substring(7) : null);
            var user = token == null ? null : Config.FindUser((string) token["sub"]);
            return user == null ? throw new HttpError(401, "Claims token not accepted") : (user, token);
        }

        private static string[] Claims(JsonObject claimsToken)
        {
            return claimsToken["claims"].AsArray().Select(c => (string) c).ToArray();
        }

        private JsonObject SignIn(JsonObject body)
        {
            var provider = Provider(body);
            var user = Authenticate(body);
            var cookie = provider.OnBoarding == null ? null : _context.ReadToken((string) body["onBoardingCookie"]);
            if (provider.OnBoarding != null && ((string) cookie?["sub"] != user.Name || (string) cookie["device"] != (string) body["deviceId"]))
            {
                throw new HttpError(412, "On-boarding required", new JsonObject
                {
                    ["otpRequired"] = true,
                    ["otpMessage"] = "This device is new: confirm it with your second factor.",
                    ["username"] = user.Name
                });
            }
            return AuthenticationResponse(user, null);
        }

        private JsonObject OnBoard(JsonObject body)
        {
            var provider = Provider(body);
            var user = Authenticate(body);
            if (!SecondFactor(provider.OnBoarding, user, (string) body["otp"], (string) body["state"]))
            {
                throw new HttpError(401, "Second factor not accepted");
            }
            var cookie = _context.CreateToken(user, 365 * 24 * 3600, new JsonObject { ["device"] = (string) body["deviceId"] });
            return AuthenticationResponse(user, cookie);
        }

        /// <summary>Radius: a code from the user's TOTP seed, answered with the state of a challenge made for that user.</summary>
        private bool SecondFactor(string kind, UserConfig user, string otp, string state)
        {
            switch (kind)
            {
                case "Radius":
                    var challenge = _context.ReadToken(state);
                    return (string) challenge?["sub"] == user.Name && challenge["radius"] != null && Totp.Verify(user.TotpSeed, otp);
                case "Push":
                    return user.Push;
                case "Fido2":
                    return user.Fido2Pin != null && user.Fido2Pin == otp;
                default:
                    return Totp.Verify(user.TotpSeed, otp);
            }
        }

        private JsonObject Seed(string kind, UserConfig user)
        {
            switch (kind)
            {
                case "Push":
                    return new JsonObject { ["type"] = "push", ["sendPassword"] = false, ["timeout"] = 60 };
                case "Radius":
                    var state = _context.CreateToken(user, 120, new JsonObject { ["radius"] = true });
                    return new JsonObject { ["type"] = "radius", ["state"] = state, ["message"] = "Enter the code from your authenticator." };
                case "Fido2":
                    return new JsonObject { ["type"] = "fido2", ["pinRequired"] = user.Fido2Pin != null, ["timeout"] = 60 };
                default:
                    if (user.TotpSeed == null) throw new HttpError(409, $"No OTP seed for '{user.Name}'");
                    return new JsonObject
                    {
                        ["type"] = "totp", ["secret"] = user.TotpSeed,
                        ["otpAuthUrl"] = $"otpauth://totp/StandIn:{user.Name}?secret={user.TotpSeed}&issuer=StandIn"
                    };
            }
        }

        private JsonObject OtpSeed(HttpRequest request, JsonObject body)
        {
            var (user, _) = SignedInUser(request);
            var provider = Config.IdentityProviders.Find(p => p.Id.ToString() == (string) body["providerId"]) ??
                           throw new HttpError(404, "No such identity provider");
            var password = (string) body["password"];
            if (password != null && password != user.Password) throw new HttpError(401, "Invalid password");
            return Seed(provider.OnBoarding, user);
        }

        /// <summary>An answered remedy: the claims token comes back with the remedy's claim suffix added.</summary>
        private JsonObject Remedy(HttpRequest request, JsonObject body, bool otp)
        {
            var (user, token) = SignedInUser(request);
            bool accepted;
            if (otp)
            {
                var kind = body["state"] != null ? "Radius" : (bool?) body["push"] == true ? "Push" : (bool?) body["fido2"] == true ? "Fido2" : "Totp";
                accepted = SecondFactor(kind, user, (string) body["otp"], (string) body["state"]);
            }
            else if (!string.IsNullOrEmpty((string) body["reason"])) accepted = true;
            else if (!string.IsNullOrEmpty((string) body["samlToken"])) accepted = SamlUser((string) body["samlToken"]) == user;
            else if (body["signedData"] != null) accepted = CertificateUser(body["signedData"]) == user;
            else accepted = (string) body["password"] == user.Password;
            if (!accepted) throw new HttpError(401, otp ? "Invalid one-time password" : "Invalid password");
            return new JsonObject { ["claimsToken"] = _context.CreateClaimsToken(user, Claims(token).Append((string) body["claimSuffix"])) };
        }

        private JsonObject AuthenticationResponse(UserConfig user, string onBoardingCookie)
        {
            return new JsonObject
            {
                ["claimsToken"] = _context.CreateClaimsToken(user, Array.Empty<string>()),
                ["onBoardingCookie"] = onBoardingCookie,
                ["passwordWarning"] = user.PasswordExpires == null ? null : new JsonObject
                    { ["message"] = "Your password expires soon.", ["expires"] = user.PasswordExpires },
                ["onDemandClaims"] = JsonSerializer.SerializeToNode(Config.OnDemandClaims),
                ["deviceScriptChecksums"] = new JsonObject(Config.DeviceScripts.Select(s => new System.Collections.Generic.KeyValuePair<string, JsonNode>(
                    s.Key, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s.Value)))))),
                ["fipsEnabled"] = false,
                ["inactivityTimeoutMinutes"] = Config.InactivityTimeoutMinutes,
                ["dnsServers"] = JsonSerializer.SerializeToNode(Config.DnsServers),
                ["dnsSearchDomains"] = JsonSerializer.SerializeToNode(Config.DnsSearchDomains),
                ["blockLocalDnsRequests"] = false
            };
        }

        /// <summary>Entitlement tokens, one per site of the user; a user beyond the licence limit is refused (402).</summary>
        private JsonObject Authorize(HttpRequest request)
        {
            var (user, _) = SignedInUser(request);
            lock (_licensedUsers)
            {
                if (!_licensedUsers.ContainsKey(user.Name) && _licensedUsers.Count >= Config.LicenseLimit)
                {
                    throw new HttpError(402, "The user license limit has been reached");
                }
                _licensedUsers[user.Name] = true;
            }
            return new JsonObject
            {
                ["tokens"] = new JsonArray(Config.Sites.Where(s => user.Sites.Contains(s.Name))
                    .Select(s => (JsonNode) _context.CreateEntitlementToken(user, s)).ToArray()),
                ["messageOfTheDay"] = Config.MessageOfTheDay,
                ["clientUpdateUrl"] = Config.ClientUpdateUrl,
                ["ringfenceRules"] = new JsonArray()
            };
        }

        /// <summary>The SAML identity provider's page: a sign-in form; once signed in, the token URL to hand to the client.</summary>
        private string Saml(IFormCollection form)
        {
            if (form == null)
            {
                return "<html><body><form method=\"post\">User <input name=\"username\"/> Password <input name=\"password\" type=\"password\"/>" +
                       "<input type=\"submit\"/></form></body></html>";
            }
            var user = Config.FindUser(form["username"]);
            if (user == null || user.Password != form["password"]) throw new HttpError(401, "Invalid user name or password");
            var token = _context.CreateToken(user, 300, new JsonObject { ["saml"] = true });
            var url = $"sdp://saml?token={token}";
            return $"<html><body><p>Signed in. Return to the client:</p><a id=\"token-url\" href=\"{url}\">{url}</a></body></html>";
        }
    }
}
