using System;
using System.Collections.Generic;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// The controller's REST calls. Non-2xx statuses throw the Shared.Http.Exceptions type of the status,
    /// a connection failure IOException, a server certificate that does not chain to the pinned CA
    /// CertificateInvalidException, malformed JSON FormatException.
    /// </summary>
    public interface IControllerFetcher : IDisposable
    {
        string GetCaCertificate();

        /// <summary>
        /// Null when the controller has no next CA.
        /// </summary>
        string GetNextCaCertificate(ClaimsToken claimsToken);

        List<IdentityProvider> GetProviderNames();

        /// <summary>
        /// Null when there is no provider of that name.
        /// </summary>
        IdentityProvider GetProviderByName(string name);

        IdentityProvider GetProviderById(Guid id);

        string SignVpnCertificate(ClaimsToken claimsToken, string rsaPublicKey);

        List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload);

        AuthenticationResponse GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken,
            string onBoardingCookie);

        ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken);

        ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info);

        ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info);

        AuthenticationResponse OnBoardWithOtp(IdentityProvider provider, DeviceInfo deviceInfo, string otp, string radiusState,
            int timeout);

        IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password);

        IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo);

        AuthorizationData Authorize(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken);
    }
}
