// Stand-in controller and gateways: the configuration read from server.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Stubs.Server
{
    public class ServerConfig
    {
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };

        public string Host { get; set; } = "localhost";
        /// <summary>0 = any free port (the one taken is printed and kept in ServerContext.ControllerPort).</summary>
        public int Port { get; set; }
        public int ApiVersion { get; set; } = 4;
        public int TokenLifetimeSeconds { get; set; } = 3600;
        public int LicenseLimit { get; set; }
        public bool NextCa { get; set; }
        /// <summary>PKCS#12 file (beside server.json) that keeps the CA across runs; made at the first start. Null: a new CA each run.</summary>
        public string CaFile { get; set; }
        public string MessageOfTheDay { get; set; }
        public string ClientUpdateUrl { get; set; }
        public int InactivityTimeoutMinutes { get; set; }
        public List<string> DnsServers { get; set; } = new List<string>();
        public List<string> DnsSearchDomains { get; set; } = new List<string>();
        /// <summary>Device claims the client computes on demand (os, hostname).</summary>
        public List<string> OnDemandClaims { get; set; } = new List<string>();
        /// <summary>Device scripts by name: their content.</summary>
        public Dictionary<string, string> DeviceScripts { get; set; } = new Dictionary<string, string>();
        public List<IdentityProviderConfig> IdentityProviders { get; set; } = new List<IdentityProviderConfig>();
        public List<UserConfig> Users { get; set; } = new List<UserConfig>();
        public List<SiteConfig> Sites { get; set; } = new List<SiteConfig>();

        public static ServerConfig Load(string path)
        {
            var config = JsonSerializer.Deserialize<ServerConfig>(File.ReadAllText(path), Json);
            if (config.CaFile != null) config.CaFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), config.CaFile);
            return config;
        }

        public UserConfig FindUser(string name)
        {
            return Users.Find(u => u.Name == name);
        }
    }

    public class IdentityProviderConfig
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        /// <summary>Credentials, Saml or Certificate.</summary>
        public string Type { get; set; }
        /// <summary>Second factor asked of a new device: null (none), Totp, Push, Fido2 or Radius.</summary>
        public string OnBoarding { get; set; }
    }

    public class UserConfig
    {
        public string Name { get; set; }
        public string Password { get; set; }
        public string DistinguishedName { get; set; }
        /// <summary>Base32 TOTP secret (RFC 6238, 30 s, 6 digits).</summary>
        public string TotpSeed { get; set; }
        /// <summary>Whether the user approves push requests.</summary>
        public bool Push { get; set; }
        public string Fido2Pin { get; set; }
        public string PasswordExpires { get; set; }
        /// <summary>Unix time of the last change by the typed command `password`; claims tokens issued until then are not refreshed.</summary>
        public long PasswordChanged { get; set; }
        public List<string> Sites { get; set; } = new List<string>();

        public string Dn => DistinguishedName ?? $"CN={Name},OU=Users";
    }

    public class SiteConfig
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string Description { get; set; }
        public int ApiVersion { get; set; }
        public List<string> Entitlements { get; set; } = new List<string>();
        public List<string> Routes { get; set; } = new List<string>();
        public List<string> ExcludedRoutes { get; set; } = new List<string>();
        public bool EntitlementBasedRouting { get; set; }
        /// <summary>The client's addresses inside the site (entitlement token site "ip4", "ip6").</summary>
        public string Ip4 { get; set; }
        public string Ip6 { get; set; }
        public List<RemedyConfig> Remedies { get; set; } = new List<RemedyConfig>();
        public List<GatewayConfig> Gateways { get; set; } = new List<GatewayConfig>();
        /// <summary>Apps the site's gateways publish (app-update params: app id → { name, url }).</summary>
        public System.Text.Json.Nodes.JsonObject Apps { get; set; }
    }

    public class GatewayConfig
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string ControlChannelUrl { get; set; }
        public string Protocol { get; set; }
        public int Weight { get; set; }
    }

    public class RemedyConfig
    {
        /// <summary>otp, password, reason or display-message.</summary>
        public string Type { get; set; }
        /// <summary>Claim the claims token must carry for the site; the remedy's answer earns it.</summary>
        public string ClaimSuffix { get; set; }
        public string Message { get; set; }
        /// <summary>Identity provider named in otp and password remedies (OTP seed, password check).</summary>
        public Guid ProviderId { get; set; }
    }
}
