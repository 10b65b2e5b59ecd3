using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Factory;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using System;
using System.Net.Http;
using Shared.Debug;
using Shared.Http;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Wrapper for IControllerFetcher interface.
    /// </summary>
    public class ControllerCoreApi : IVpnCertificateFetcher, ICaCertificateFetcher
    {
        /// <summary>
        /// The factory creates fetchers for both the long-lived _implementation and the short-lived
        /// CA fetchers.
        /// </summary>
        private readonly ControllerFetcherFactory _factory;

        private IControllerFetcher _implementation;
        private readonly int _connectionTimeout;

        private int ApiVersionInUse
        {
            // The API version used for Initialize and the first CA request; GetCaCertificate may
            // retry with a lower version that the controller reports.
            get { return 4; }
        }

        /// <summary>
        /// True after client as admitted and certificates fetched.
        /// </summary>
        public bool IsInitialized
        {
            get { return _implementation != null; }
        }

        public ControllerCoreApi(int connectionTimeout)
        {
            _connectionTimeout = connectionTimeout;
            _factory = new ControllerFetcherFactory();
        }

        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
            ReinitializeFetcher(controllerUrl, ApiVersionInUse, caCertificate);
        }

        /// <summary>
        /// Reinitializes fetcher for the selected API version
        /// </summary>
        /// <param name="controllerUrl">URL to the controller</param>
        public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion, string caCert)
        {
            // The old fetcher is disposed before the new one is created; if creation throws,
            // _implementation still refers to the disposed fetcher.
            _implementation?.Dispose();

            _implementation = CreateFetcherImpl(controllerUrl, apiVersion, caCert);
        }

        /// <summary>
        /// Cleanup leftover resources from previous connections
        /// </summary>
        public void CleanUp()
        {
            if (_implementation != null)
            {
                _implementation.Dispose();
                _implementation = null;
            }
        }

        /// <summary>
        /// Every controller call goes through this check, so using the class before initialization
        /// or after CleanUp throws instead of failing with a null reference.
        /// </summary>
        private void CheckInitialized()
        {
            if (_implementation == null)
            {
                throw new InvalidOperationException("Controller API is not initialized");
            }
        }

        private IControllerFetcher CreateFetcherImpl(ControllerUrl controllerUrl, int apiVersion, string caCert)
        {
            return _factory.CreateControllerFetcher(apiVersion, controllerUrl, caCert, _connectionTimeout);
        }

        /// <summary>
        /// Get CA certificate matching current hostname.
        /// </summary>
        /// <param name="claimsToken">Claims token of the current session</param>
        /// <returns>PEM encoded certificate</returns>
        public string GetNextCaCertificate(ClaimsToken claimsToken)
        {
            CheckInitialized();

            return _implementation.GetNextCaCertificate(claimsToken);
        }

        /// <summary>
        /// Fetch CA certificate from controller. If the controller does not support the API version in use,
        /// the request is repeated with the highest version the controller supports.
        /// </summary>
        /// <param name="controllerUrl">URL to the controller</param>
        /// <returns>PEM encoded certificate</returns>
        public string GetCaCertificate(ControllerUrl controllerUrl)
        {

            try
            {
                return GetCaCertificate(controllerUrl, ApiVersionInUse);
            }
            catch (ControllerApiVersionIncompatibleException e)
            {
                // Retries only once, with the controller's MaxVersion; if that also fails, the
                // exception goes to the caller.
                return GetCaCertificate(controllerUrl, e.MaxVersion);
            }
        }

        /// <summary>
        /// Fetch CA certificate from controller. Should be done on the login screen as a pre-login step.
        /// The CA certificate has to be chosen by the URL (which is common for all connection attempts in a session)
        /// and the same certificate is used for all authentications or other cases when the connected controller is asked.
        /// The loginmanager has to store the returned certificate in a member field.
        /// When any authentication is done, the caCertificate has to be given in the UntrustedClaimsProvider param.
        /// </summary>
        /// <returns>PEM encoded certificate</returns>
        private string GetCaCertificate(ControllerUrl controllerUrl, int apiVersion)
        {
            // Built with no CA certificate, since this fetcher exists only to download the CA; it
            // is disposed right after the one request.
            using (var fetcher = CreateFetcherImpl(controllerUrl, apiVersion, null))
            {
                return fetcher.GetCaCertificate();
            }
        }

        /// <summary>
        /// Return a list of identity providers EXCEPT the ones below.
        ///    "ChallengeResponse" (all the deprecated types)
        /// From version 4, returns also the identity providers for onboarding.
        /// </summary>
        /// <returns></returns>
        public List<IdentityProvider> GetProviderNames()
        {
            CheckInitialized();

            return _implementation.GetProviderNames();
        }

        /// <summary>
        /// Get all the details of an identity provider.
        /// </summary>
        /// <param name="name">Name of the identity provider as shown in the login dialog. Case sensitive.</param>
        /// <returns></returns>
        public IdentityProvider GetIdentityProviderByName(string name)
        {
            CheckInitialized();

            return _implementation.GetProviderByName(name);
        }

        /// <summary>
        /// Get all the details of an identity provider.
        /// </summary>
        /// <param name="id">Identifier of the identity provider as shown in the identity providers view. Guid string.</param>
        /// <returns></returns>
        public IdentityProvider GetIdentityProviderById(Guid id)
        {
            CheckInitialized();

            return _implementation.GetProviderById(id);
        }

        public string SignVpnCertificate(ClaimsToken token, string rsaPublicKey)
        {
            CheckInitialized();

            return _implementation.SignVpnCertificate(token, rsaPublicKey);
        }

        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken,
            IEnumerable<string> scriptsToDownload)
        {
            CheckInitialized();

            return _implementation.DownloadScripts(claimsToken, scriptsToDownload);
        }

        /// <summary>
        /// Sends authentication request to the controller.
        /// </summary>
        /// <param name="provider">Identity provider to authenticate with</param>
        /// <param name="deviceInfo">Information regarding the local device</param>
        /// <param name="onBoardingCookie">Cookie used to skip onboarding procedure</param>
        /// <returns></returns>
        public AuthenticationResponse GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie)
        {
            CheckInitialized();

            return _implementation.GetClaimsToken(provider, deviceInfo, claimsToken, onBoardingCookie);
        }

        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            CheckInitialized();

            return _implementation.RefreshClaimsToken(claimsToken);
        }

        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            CheckInitialized();

            return _implementation.GetEnterPasswordClaimsToken(claimsToken, info);
        }

        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            CheckInitialized();

            return _implementation.GetOtpAuthenticationClaimsToken(claimsToken, info);
        }

        public AuthenticationResponse OnBoardWithOtp(IdentityProvider provider, DeviceInfo deviceInfo, string otp, string radiusState, int timeout)
        {
            CheckInitialized();

            return _implementation.OnBoardWithOtp(provider, deviceInfo, otp, radiusState, timeout);
        }

        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            CheckInitialized();

            return _implementation.InitializeOtpSeed(claimsToken, providerId, password);
        }

        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            CheckInitialized();

            return _implementation.InitializeOnBoardingOtpSeed(provider, deviceInfo);
        }

        public AuthorizationData Authorize(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken)
        {
            CheckInitialized();

            return _implementation.Authorize(claimsToken, untrustedClaimsToken);
        }
    }
}
