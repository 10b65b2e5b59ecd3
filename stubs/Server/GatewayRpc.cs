// Stand-in gateways: the JSON-RPC control channel of one client tunnel. The tunnel code hands it each
// JSON-RPC message the client sends and gives it a way to send messages back. It answers login and update-tokens
// by checking the tokens (signature, expiry, revocation, site, user) and replies true or the gateway error code;
// while the claims token lacks a claim the site's remedies ask for, it sends those remedies (each under one action
// identifier for the session, a display message once); it sends the site's apps (app-update) and a
// token-renewal-notification before the claims token expires. Typed commands: revoke-token <jti> [seconds],
// remove-session <user>, message <text>.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace Stubs.Server
{
    public class GatewayRpc : IDisposable
    {
        /// <summary>Gateway error codes, by the client's ControlChannelErrorCodes order.</summary>
        private const int NoSession = 0, InvalidMessage = 2, ClaimsTokenInvalid = 3, EntitlementTokenInvalid = 4,
            ClaimsTokenExpired = 5, EntitlementTokenExpired = 6, EntitlementTokenRevoked = 7, ClaimsTokenRevoked = 8,
            UntrustedClaimsTokenInvalid = 9;

        /// <summary>Seconds before the claims token's expiry at which the renewal notice goes out.</summary>
        public static int RenewalLeadSeconds { get; set; } = 60;

        private static readonly ConcurrentDictionary<GatewayRpc, bool> Sessions = new ConcurrentDictionary<GatewayRpc, bool>();

        private readonly ServerContext _context;
        private readonly SiteConfig _site;
        private readonly Action<string> _send;
        /// <summary>Action identifier of each remedy sent in this session, until its claim is earned.</summary>
        private readonly ConcurrentDictionary<RemedyConfig, string> _remedyIds = new ConcurrentDictionary<RemedyConfig, string>();
        private JsonObject _claims;
        private JsonObject _entitlement;
        private Timer _renewalTimer;

        public GatewayRpc(ServerContext context, SiteConfig site, Action<string> send)
        {
            _context = context;
            _site = site;
            _send = send;
        }

        /// <summary>Id (jti) of the claims token the session holds; null without a session.</summary>
        public string ClaimsTokenId => (string) _claims?["jti"];

        /// <summary>Registers the typed commands that reach the clients through their control channels.</summary>
        public static void RegisterCommands(ServerContext context)
        {
            context.Commands["revoke-token"] = words =>
            {
                context.RevokedTokenIds[words[1]] = true;
                var timeLeft = words.Length > 2 ? int.Parse(words[2]) : 0;
                foreach (var session in Sessions.Keys.Where(s => s._context == context && s.Holds(words[1])))
                    session.Notify("token-revocation", new JsonObject { ["id"] = words[1], ["reason"] = "Revoked by an administrator", ["timeLeft"] = timeLeft });
            };
            context.Commands["remove-session"] = words =>
            {
                foreach (var session in Sessions.Keys.Where(s => s._context == context && (string) s._claims?["sub"] == words[1]))
                {
                    session.Dispose();
                    session.Notify("session-removed", new JsonObject { ["reason"] = "Removed by an administrator" });
                }
            };
            context.Commands["message"] = words =>
            {
                foreach (var session in Sessions.Keys.Where(s => s._context == context))
                    session.Notify("display-message", new JsonObject { ["message"] = string.Join(' ', words.Skip(1)), ["actionIdentifier"] = Guid.NewGuid().ToString() });
            };
        }

        /// <summary>One JSON-RPC message from the client; requests are answered at once.</summary>
        public void Receive(string json)
        {
            var message = JsonNode.Parse(json).AsObject();
            var method = (string) message["method"];
            var id = message["id"]?.DeepClone();
            if (id == null || (method != "login" && method != "update-tokens")) return;

            var error = Check(method == "login", message["params"] as JsonObject ?? new JsonObject());
            var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id };
            if (error < 0) reply["result"] = true;
            else reply["error"] = new JsonObject { ["code"] = error, ["message"] = $"Gateway refused the tokens ({error})" };
            _send(reply.ToJsonString());
            if (error < 0) AfterSignIn();
        }

        /// <summary>Ends the session: no notices go out any more, and a later update-tokens gets NoSession.</summary>
        public void Dispose()
        {
            Sessions.TryRemove(this, out _);
            _renewalTimer?.Dispose();
            _remedyIds.Clear();
            _claims = null;
            _entitlement = null;
        }

        /// <summary>-1 when the tokens are accepted (session kept), else the error code.</summary>
        private int Check(bool login, JsonObject parameters)
        {
            var claimsToken = (string) parameters["claimsToken"];
            var entitlementToken = (string) parameters["entitlementToken"];
            var untrusted = (string) parameters["untrustedClaimsToken"];
            if (!login && _claims == null) return NoSession;
            if (login && (claimsToken == null || entitlementToken == null)) return InvalidMessage;

            var claims = _claims;
            if (claimsToken != null)
            {
                var error = Verify(claimsToken, ClaimsTokenInvalid, ClaimsTokenExpired, ClaimsTokenRevoked, out claims);
                if (error >= 0) return error;
            }

            var entitlement = _entitlement;
            if (entitlementToken != null)
            {
                var error = Verify(entitlementToken, EntitlementTokenInvalid, EntitlementTokenExpired, EntitlementTokenRevoked, out entitlement);
                if (error >= 0) return error;
            }

            if ((string) entitlement["site"]?["name"] != _site.Name || (string) entitlement["sub"] != (string) claims["sub"]) return EntitlementTokenInvalid;
            if (untrusted != null && !IsJsonToken(untrusted)) return UntrustedClaimsTokenInvalid;

            _claims = claims;
            _entitlement = entitlement;
            Sessions[this] = true;
            return -1;
        }

        /// <summary>Signed here, not revoked, not expired.</summary>
        private int Verify(string token, int invalid, int expired, int revoked, out JsonObject payload)
        {
            payload = _context.ReadSignedToken(token);
            if (payload == null) return invalid;
            if (_context.RevokedTokenIds.ContainsKey((string) payload["jti"])) return revoked;
            return (long) payload["exp"] < DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? expired : -1;
        }

        private static bool IsJsonToken(string token)
        {
            try
            {
                var parts = token.Split('.');
                return JsonNode.Parse(parts.Length > 1 ? Encoding.UTF8.GetString(ServerContext.FromBase64Url(parts[1])) : token) is JsonObject;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool Holds(string tokenId)
        {
            return (string) _claims?["jti"] == tokenId || (string) _entitlement?["jti"] == tokenId;
        }

        /// <summary>Remedies for the claims the token lacks, the site's apps, and the renewal notice timer.</summary>
        private void AfterSignIn()
        {
            var earned = (_claims["claims"] as JsonArray ?? new JsonArray()).Select(claim => (string) claim).ToList();
            foreach (var remedy in _site.Remedies)
            {
                if (earned.Contains(remedy.ClaimSuffix))
                {
                    _remedyIds.TryRemove(remedy, out _);
                    continue;
                }
                if (remedy.Type == "display-message" && _remedyIds.ContainsKey(remedy)) continue;
                var parameters = new JsonObject { ["message"] = remedy.Message, ["actionIdentifier"] = _remedyIds.GetOrAdd(remedy, _ => Guid.NewGuid().ToString()) };
                if (remedy.Type != "display-message")
                {
                    parameters["claimSuffix"] = remedy.ClaimSuffix;
                    parameters["name"] = _site.Name;
                    parameters["providerId"] = remedy.ProviderId.ToString();
                }
                Notify(remedy.Type == "otp" ? "otp-authentication" : remedy.Type == "password" ? "password-authentication" : remedy.Type, parameters);
            }

            if (_site.Apps != null) Notify("app-update", (JsonObject) _site.Apps.DeepClone());

            var tokenId = (string) _claims["jti"];
            var expires = (long) _claims["exp"];
            var dueSeconds = Math.Max(0, expires - DateTimeOffset.UtcNow.ToUnixTimeSeconds() - RenewalLeadSeconds);
            _renewalTimer?.Dispose();
            _renewalTimer = new Timer(_ => Notify("token-renewal-notification", new JsonObject
            {
                ["id"] = tokenId,
                ["timeLeft"] = Math.Max(0, expires - DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            }), null, TimeSpan.FromSeconds(dueSeconds), Timeout.InfiniteTimeSpan);
        }

        private void Notify(string method, JsonObject parameters)
        {
            _send(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters }.ToJsonString());
        }
    }
}
