/*
 * Each parse splits the token at its dots, base64url-decodes the middle part after restoring
 * padding, and maps named JSON fields onto the token types. The raw string is kept alongside so it
 * can be sent on. CreateUntrustedClaimsToken works the other way: it encodes a fixed header and
 * the claims dictionary, strips the padding and leaves the signature empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Reads the payload of the controller's JWTs (header.payload.signature, base64url JSON). Signatures are
    /// not checked here: the gateways do that. Malformed tokens throw FormatException.
    /// </summary>
    public static class TokenParser
    {
        public static ClaimsToken ParseClaimsToken(string token)
        {
            var payload = ReadPayload(token);
            // Missing "jti", "sub" or "dn" fields give nulls, and missing "claims" gives an empty
            // list.
            return new ClaimsToken(token, new ClaimsTokenInfo
            {
                TokenId = (string) payload["jti"],
                Username = (string) payload["sub"],
                DistinguishedName = (string) payload["dn"],
                Expires = Expiry(payload),
                Claims = payload["claims"]?.ToObject<List<string>>() ?? new List<string>()
            });
        }

        public static EntitlementToken ParseEntitlementToken(string token)
        {
            var payload = ReadPayload(token);
            // Only the site is required; without it the token is refused.
            var site = payload["site"]?.ToObject<SiteInfo>() ?? throw new FormatException("Entitlement token without site");
            return new EntitlementToken
            {
                Raw = token,
                TokenId = (string) payload["jti"],
                Expires = Expiry(payload),
                SiteInfo = site,
                SiteEntitlements = new SiteEntitlements
                {
                    Name = site.Name,
                    Entitlements = payload["entitlements"]?.ToObject<List<Entitlement>>() ?? new List<Entitlement>()
                }
            };
        }

        /// <summary>
        /// The device claims as an unsigned JWT ("alg": "none"); null when there are none yet.
        /// </summary>
        public static string CreateUntrustedClaimsToken(UntrustedClaimsToken untrustedClaimsToken)
        {
            if (untrustedClaimsToken == null) return null;
            // The trailing dot leaves an empty third part, so ReadPayload still finds three parts
            // in this token.
            return Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"none\",\"typ\":\"JWT\"}")) + "." +
                   Base64Url(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(untrustedClaimsToken.Claims))) + ".";
        }

        private static DateTime Expiry(JObject payload)
        {
            // A missing "exp" gives 0, which is 1970-01-01 00:00:00 UTC.
            return DateTimeOffset.FromUnixTimeSeconds((long?) payload["exp"] ?? 0).UtcDateTime;
        }

        private static JObject ReadPayload(string token)
        {
            // A null token falls into the same FormatException as a wrong part count.
            var parts = token?.Split('.');
            if (parts == null || parts.Length != 3)
            {
                throw new FormatException("A token must have three parts");
            }
            var text = parts[1].Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four. Length 22 gives (4 - 2) % 4 = 2, so two '=' make 24;
            // length 20 gives (4 - 0) % 4 = 0, so no padding.
            text = text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=');
            try
            {
                // Invalid base64 makes FromBase64String throw FormatException itself; only JSON
                // errors need wrapping.
                return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(text)));
            }
            catch (JsonException e)
            {
                throw new FormatException("Token payload is not JSON: " + e.Message, e);
            }
        }

        private static string Base64Url(byte[] data)
        {
            // The reverse of the decoding in ReadPayload: no padding, with '-' and '_' in place of
            // '+' and '/'.
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
