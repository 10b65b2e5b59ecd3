using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.DeviceClaims.Interfaces
{
    /// <summary>
    /// Builds the device's untrusted claims token from what the controller asks at sign-in.
    /// </summary>
    public interface IUntrustedClaimsHandler
    {
        /// <summary>
        /// Null until the first device-claims update.
        /// </summary>
        UntrustedClaimsToken UntrustedClaimsToken { get; }

        void CleanUp();

        /// <param name="onDemandClaims">Names of the claims to compute (os, hostname).</param>
        /// <param name="deviceScriptChecksums">Script name → SHA-256 (hex) of its current content.</param>
        /// <param name="downloadScripts">Fetches the named scripts from the controller.</param>
        void RunDeviceClaimsUpdate(List<string> onDemandClaims, Dictionary<string, string> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadScripts);
    }
}
