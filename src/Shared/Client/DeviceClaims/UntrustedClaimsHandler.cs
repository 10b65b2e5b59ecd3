/*
 * RunDeviceClaimsUpdate compares each checksum the controller sends with the SHA-256 of the copy
 * held in _scripts. It downloads through the given callback only the scripts that are missing or
 * differ. It then builds a fresh claims dictionary into a new token and raises
 * OnUntrustedClaimsTokenUpdated with it. _scripts lasts across updates; CleanUp only drops the
 * token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.DeviceClaims
{
    /// <summary>
    /// Keeps the device scripts the controller names (downloading the missing or changed ones) and makes the
    /// claims: each on-demand claim's value, and "script.&lt;name&gt;" = checksum of the script held.
    /// </summary>
    public class UntrustedClaimsHandler : IUntrustedClaimsHandler, IUntrustedClaimsTokenConsumer
    {
        public event Action<UntrustedClaimsToken> OnUntrustedClaimsTokenUpdated;

        private readonly Dictionary<string, string> _scripts = new Dictionary<string, string>();

        public UntrustedClaimsToken UntrustedClaimsToken { get; private set; }

        public void CleanUp()
        {
            UntrustedClaimsToken = null;
        }

        public void RunDeviceClaimsUpdate(List<string> onDemandClaims, Dictionary<string, string> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadScripts)
        {
            var checksums = deviceScriptChecksums ?? new Dictionary<string, string>();
            // The comparison ignores case because Checksum gives uppercase hex, while the
            // controller's hex may be lowercase.
            var missing = checksums.Where(s => !_scripts.TryGetValue(s.Key, out var content) ||
                                               !string.Equals(Checksum(content), s.Value, StringComparison.OrdinalIgnoreCase))
                .Select(s => s.Key).ToList();
            if (missing.Count > 0)
            {
                Log.Info($"Downloading device scripts: {string.Join(", ", missing)}");
                foreach (var script in downloadScripts(missing))
                {
                    // A returned script replaces the held copy of that name; scripts that are not
                    // returned keep their old content.
                    _scripts[script.Name] = script.Content;
                }
            }

            var claims = new Dictionary<string, string>();
            foreach (var claim in onDemandClaims ?? new List<string>())
            {
                // A claim name other than "os" or "hostname" is kept with a null value.
                claims[claim] = claim switch
                {
                    "os" => RuntimeInformation.OSDescription,
                    "hostname" => Environment.MachineName,
                    _ => null
                };
            }
            foreach (var name in checksums.Keys)
            {
                // A named script that is still not held gets a null claim rather than being left
                // out.
                claims["script." + name] = _scripts.TryGetValue(name, out var content) ? Checksum(content) : null;
            }
            UntrustedClaimsToken = new UntrustedClaimsToken(claims);
            OnUntrustedClaimsTokenUpdated?.Invoke(UntrustedClaimsToken);
        }

        private static string Checksum(string content)
        {
            // Null content hashes as the empty string, and the result is uppercase hex, for
            // example 64 characters for SHA-256.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content ?? "")));
        }
    }
}
