/*
 * Sits over a ControllerCoreApi and turns its controller calls into client state for the
 * authentication flow. Successful authentication goes through HandlePostAuthentication, which
 * fills the token provider, secure storage, DNS and FIPS settings, the inactivity timeout and
 * device-claims updates. Later calls such as UpdateEntitlementTokens, UpdateVpnCertificate and the
 * OTP and password steps read the claims token stored there and replace it on success. A fetcher
 * must exist first, created through ReinitializeFetcher or CoreApi.Initialize, because CoreApi
 * throws InvalidOperationException when none exists. CleanUp drops the fetcher and resets the DNS
 * and FIPS state for the next connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Shared.Utility.Json;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Debug;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Client.Logic.Components.Controller.Contracts.Error;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Interface to the controller. Not thread safe.
    /// </summary>
    public class ControllerApi : IRemedyActionHandler
    {
        /// <summary>
        /// These collaborators are supplied once by the caller and shared with CoreApi calls; the
        /// certificate provider's CaCertificate is read afresh on each use, so a CA migration takes
        /// effect on the next call.
        /// </summary>
        private readonly ISecureStorage _secureStorage;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly IUntrustedClaimsHandler _untrustedClaimsHandler;
        private readonly DeviceInfo _deviceInfo;

        /// <summary>
        /// True only while CoreApi holds a fetcher: after ReinitializeFetcher or
        /// CoreApi.Initialize, and until CleanUp.
        /// </summary>
        public bool IsInitialized
        {
            get { return CoreApi.IsInitialized; }
        }

        /// <summary>
        /// Raised by UpdateFipsSettings only when the flag actually changes, carrying the new
        /// value.
        /// </summary>
        public event FipsEnabledConfigUpdated OnFipsEnabledChanged;
        /// <summary>
        /// Raised by UpdateDnsSettings only when incoming settings are not Equal to the stored
        /// ones.
        /// </summary>
        public event DnsSettingsChanged OnDnsSettingsChanged;

        /// <summary>
        /// Created once in the constructor; its fetcher is swapped or disposed, but this object is
        /// never replaced.
        /// </summary>
        public ControllerCoreApi CoreApi { get; }

        /// <summary>
        /// Reset to false by CleanUp without raising OnFipsEnabledChanged, so a later response with
        /// true raises it again.
        /// </summary>
        public bool FipsEnabled { get; private set; }
        public DnsSettings DnsSettings { get; private set; }

        /// <summary>
        /// Overwritten by every successful authentication response, including with zero; CleanUp
        /// does not reset it.
        /// </summary>
        public int InactivityTimeoutMinutes { get; private set; }

        public ControllerApi(
            ISecureStorage secureStorage,
            ICertificateProvider certificateProvider,
            ITokenProvider tokenProvider,
            IUntrustedClaimsHandler untrustedClaimsHandler,
            DeviceInfo deviceInfo,
            int connectionTimeout)
        {
            // The timeout is not used here; CoreApi passes it to each fetcher it creates.
            CoreApi = new ControllerCoreApi(connectionTimeout);
            _secureStorage = secureStorage;
            _certificateProvider = certificateProvider;
            _tokenProvider = tokenProvider;
            _untrustedClaimsHandler = untrustedClaimsHandler;
            _deviceInfo = deviceInfo;
        }

        /// <summary>
        /// Cleanup leftover resources from previous connections
        /// </summary>
        public void CleanUp()
        {
            // Disposing the fetcher makes IsInitialized false. The DNS and FIPS values are reset
            // silently, so the next authentication compares against defaults and raises events for
            // any non-default values.
            CoreApi.CleanUp();
            _untrustedClaimsHandler.CleanUp();
            DnsSettings = default(DnsSettings);
            FipsEnabled = false;
        }

        /// <summary>
        /// Reinitializes fetcher for the selected API version
        /// </summary>
        /// <param name="controllerUrl">URL to the controller</param>
        public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion)
        {
            // Uses the certificate provider's current CA certificate, which
            // MigrateNextCaCertificate may have replaced.
            CoreApi.ReinitializeFetcher(controllerUrl, apiVersion, _certificateProvider.CaCertificate);
        }

        /// <summary>
        /// Return the identity provider for the given name or null if not available.
        /// </summary>
        /// <param name="name">The display name of the identity provider. Case sensitive.</param>
        /// <returns>the identity provider or null</returns>
        public IdentityProvider FindIdentityProviderByName(string name)
        {
            // Asks the controller for the full list on every call, with no caching; Find returns
            // the first exact, case-sensitive match, or null.
            List<IdentityProvider> providerNames = CoreApi.GetProviderNames();
            return providerNames.Find(idp => idp.Name == name);
        }

        /// <summary>
        /// Fetch an identity provider model with the given name.
        /// </summary>
        /// <param name="name">The name of the provider</param>
        /// <returns>the provider or null if not found</returns>
        public IdentityProvider FetchIdentityProviderByDisplayName(string name)
        {
            // Get the full model in new request
            return CoreApi.GetIdentityProviderByName(name);
        }

        /// <summary>
        /// Fetch an identity provider model with the given id.
        /// </summary>
        /// <param name="id">the provider identifier</param>
        /// <returns></returns>
        public IdentityProvider FetchIdentityProviderById(Guid id)
        {
            return CoreApi.GetIdentityProviderById(id);
        }

        /// <summary>
        /// Looks up a stored on-boarding cookie, sends it with the current claims token to get a
        /// new one, and lets HandlePostAuthentication store the results. If the request throws, the
        /// exception propagates and the provider's token is not discarded.
        /// </summary>
        public PostAuthenticationResponse UpdateClaimsToken(IdentityProvider provider)
        {
            Log.Info("Retrieving claims token.");
            string caCertificate = _certificateProvider.CaCertificate;
            // The key may be null; HandlePostAuthentication then derives one from the returned
            // username instead.
            string onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(caCertificate, provider, _deviceInfo);
            string onBoardingCookie = null;

            if (onBoardingKey != null)
            {
                Log.Info($"Fetching on-boarding cookie for '{onBoardingKey}' from secure storage.");
                onBoardingCookie = _secureStorage.FetchOnBoardingCookie(onBoardingKey);
                // An empty stored cookie is turned into null, so the controller receives no cookie
                // rather than an empty one.
                if (string.IsNullOrEmpty(onBoardingCookie))
                {
                    Log.Info("No on-boarding cookie found.");
                    onBoardingCookie = null;
                }
                else
                {
                    Log.Info($"On-boarding cookie available for '{onBoardingKey}'.");
                }
            }

            var authenticationResponse = CoreApi.GetClaimsToken(provider, _deviceInfo, _tokenProvider.ClaimsToken, onBoardingCookie);
            var ret = HandlePostAuthentication(authenticationResponse, onBoardingKey);

            // Reached only after the response has been handled without an exception.
            provider.DiscardToken();
            return ret;
        }

        /// <summary>
        /// Downloads privileged entitlement tokens from controller using fetcher.
        /// </summary>
        public AuthorizationData UpdateEntitlementTokens()
        {
            Log.Info("Retrieving entitlement tokens.");
            // Relies on the claims token stored by HandlePostAuthentication or by a later OTP or
            // password step.
            var data = CoreApi.Authorize(_tokenProvider.ClaimsToken, _untrustedClaimsHandler.UntrustedClaimsToken);

            // An empty token list leaves the previous AuthorizationData in place, but the empty
            // result is still returned to the caller.
            if (data.Tokens.Count > 0)
            {
                Log.Info($"{data.Tokens.Count} new entitlement token(s) retrieved.");
                foreach (SiteEntitlements site in data.SiteEntitlements)
                {
                    Log.Info($"Entitlements for '{site.Name}': {string.Join(", ", site.Entitlements.Select(e => e.Name))}");
                }
                _tokenProvider.AuthorizationData = data;
            }
            return data;
        }

        /// <summary>
        /// Update certificate to a new one from controller. Needed at login and network changes.
        /// </summary>
        /// <param name="controllerUrl">URL to the controller</param>
        public bool UpdateVpnCertificate(ControllerUrl controllerUrl)
        {
            Log.Info("Retrieving VPN certificate.");

            // A missing claims token and an empty distinguished name are treated alike: the claims
            // token is marked Expired and no request is made.
            string distinguishedName = _tokenProvider.ClaimsToken?.Info.DistinguishedName;

            if (string.IsNullOrEmpty(distinguishedName))
            {
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                return false;
            }

            if (!RetrieveVpnCertificate(controllerUrl))
            {
                Log.Warn("RetrieveVpnCertificate failed");
                return false;
            }
            return true;
        }

        private bool RetrieveVpnCertificate(ControllerUrl controllerUrl)
        {
            // Safe to dereference only because UpdateVpnCertificate has already checked the token
            // and its distinguished name.
            string distinguishedName = _tokenProvider.ClaimsToken.Info.DistinguishedName;

            // Each distinguished name and controller host pair gets its own storage slot.
            var certificateStorageName = ControllerCertificate.CreateCertificateStorageName(controllerUrl, distinguishedName);
            return _certificateProvider.RetrieveVpnCertificate(CoreApi, _tokenProvider.ClaimsToken, _secureStorage,
                certificateStorageName);
        }

        /// <summary>
        /// Common treatment for successful authentication requests.
        /// </summary>
        public PostAuthenticationResponse HandlePostAuthentication(AuthenticationResponse authenticationResponse, string onBoardingKey)
        {

            // Fallback when no key could be derived from the provider: the key is built from the
            // username in the new claims token.
            if (onBoardingKey == null)
            {
                var username = authenticationResponse.ClaimsToken.Info.Username;
                onBoardingKey =
                    ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate, username,
                        _deviceInfo);
            }

            var postAuthResponse = new PostAuthenticationResponse();
            // The cookie is stored only when both the response cookie and a key exist; otherwise
            // it is dropped.
            if (authenticationResponse.OnBoardingCookie != null && onBoardingKey != null)
            {
                Log.Info("A new on-boarding cookie received, storing");
                _secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationResponse.OnBoardingCookie);
            }

            if (authenticationResponse.PasswordWarning != null)
            {
                Log.Info("Password expiration warning received.");
                postAuthResponse.PasswordWarning = authenticationResponse.PasswordWarning;
            }

            Log.Info($"Authentication succeeded. Claims Token: [{authenticationResponse.ClaimsToken.Info}], " +
                $"On-demand Claims: [{authenticationResponse.OnDemandClaims.ToArrayString()}], " +
                $"Device Scripts: [{authenticationResponse.DeviceScriptChecksums.ToArrayString()}]");
            // The new token replaces the old one before the settings updates and the device-claims
            // run.
            _tokenProvider.ClaimsToken = authenticationResponse.ClaimsToken;
            UpdateDnsSettings(authenticationResponse);
            UpdateFipsSettings(authenticationResponse.FipsEnabled);
            
            // Taken as is from the response, with no range check.
            InactivityTimeoutMinutes = authenticationResponse.InactivityTimeoutMinutes;

            // The download callback uses the claims token from this response, not whatever the
            // token provider holds when the callback runs.
            _untrustedClaimsHandler.RunDeviceClaimsUpdate(authenticationResponse.OnDemandClaims,
                authenticationResponse.DeviceScriptChecksums,
                (scriptsToDownload) => CoreApi.DownloadScripts(authenticationResponse.ClaimsToken, scriptsToDownload));

            return postAuthResponse;
        }

        /// <summary>
        /// Try to migrate to a next CA certificate according to the essential guides.
        /// </summary>
        /// <param name="controllerUrl"></param>
        /// <returns>true means next CA certificate is found and client can continue,</returns>
        public bool MigrateNextCaCertificate(ControllerUrl controllerUrl)
        {
            Log.Info($"SSL certificate of controller '{controllerUrl.Url.Host}' was not accepted. Trying the next CA certificate stored in the system.");
            // Next CA certificates are looked up by host name only.
            string nextCaCertificate = _secureStorage.FetchNextCaCertificate(controllerUrl.Url.Host);
            // With no candidate, the force-update flag is set to NoUpdate and false is returned,
            // so the caller stops trying.
            if (nextCaCertificate == null)
            {
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                Log.Info($"No next CA certificate found.");
                return false;
            }

            // Migrate to new CA certificate by first storing the certificate to secure storage, and then migrating
            // everything else associated with the old one.
            CoreApi.Initialize(controllerUrl, nextCaCertificate);
            Log.Info($"Next CA certificate is in use. Migrating storage.");
            // Both prefixes are computed before CaCertificate is overwritten below; after that,
            // the old certificate would no longer be available for the storage migration.
            string oldCaCertificate = ControllerOnBoarding.GetOnBoardingPrefix(_certificateProvider.CaCertificate);
            string newCaCertificate = ControllerOnBoarding.GetOnBoardingPrefix(nextCaCertificate);
            _secureStorage.MigrateNextCaCertificate(controllerUrl.Url.Host, oldCaCertificate, newCaCertificate);
            _certificateProvider.CaCertificate = nextCaCertificate;
            // After a successful migration, the force-update flag is set to VpnCert, unlike
            // NoUpdate in the failure path above.
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            return true;
        }
        
        /// <summary>
        /// Returns true only when the controller returns a seed. IO and HTTP failures are logged
        /// and give false with a null seed; any other exception propagates.
        /// </summary>
        public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed)
        {
            Log.Info($"Initializing OTP seed for {providerId}");
            otpSeed = null;
            try
            {
                otpSeed = CoreApi.InitializeOtpSeed(_tokenProvider.ClaimsToken, providerId,
                    (identityProvider as CredentialProvider)?.Credentials.Password);
                if (otpSeed != null)
                {
                    return true;
                }
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during OTP seed initialization has failed. Reason: " + e.Message);
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller during OTP initialization has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
            }

            return false;
        }

        /// <summary>
        /// Unlike InitializeOtpSeed, failures throw ErrorMessageException: an IO error shows its
        /// own message and an HTTP rejection shows the generic internal error. controllerUrl is
        /// used only in the log text.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed(
            ControllerUrl controllerUrl,
            DeviceInfo deviceInfo,
            IdentityProvider provider)
        {
            Log.Info("Initializing on-boarding OTP seed.");
            try
            {
                return CoreApi.InitializeOnBoardingOtpSeed(provider, deviceInfo);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller '{controllerUrl}' during on-boarding OTP seed initialization has failed. Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller '{controllerUrl}' during on-boarding OTP initialization has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// canceled is read only after the controller request returns; if it is true by then, the
        /// new token is dropped silently. Failures always end in an exception.
        /// </summary>
        public void ValidateOtp(IdentityProvider identityProvider, OtpRequestInformation info, ref bool canceled)
        {
            Log.Info($"Sending OTP pin to controller. {info}");
            // Throws a displayable error here instead of letting CoreApi throw
            // InvalidOperationException.
            if (!CoreApi.IsInitialized)
            {
                throw new ErrorMessageException(DisplayMessages.ControllerConnectionError);
            }

            if (info.SendPassword)
            {
                if (identityProvider is CredentialProvider credentialProvider)
                {
                    info.Otp = credentialProvider.Credentials.Password;
                }
                else
                {
                    // Use dummy password for idp types which do not support Otp 
                    // to trigger sending of OTP push to user device.
                    info.Otp = "push";
                }
            }

            try
            {
                var claimsToken = CoreApi.GetOtpAuthenticationClaimsToken(_tokenProvider.ClaimsToken, info);
                // The cancel check comes before the null check, so a canceled request returns
                // quietly even if no token came back.
                if (canceled)
                {
                    Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix} but the OTP was canceled by user, so discarding it.");
                    return;
                }
                if (claimsToken != null)
                {
                    Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = claimsToken;
                    return;
                }
                // A null token with no exception is reported as an internal error.
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during OTP authentication has failed. Reason: " + e.Message);
                throw new ErrorMessageException(e.Message);
            }
			catch (HttpException e)
			{
                string reason = null;
				if (e.StatusCode == HttpResponseCode.Unauthorized)
				{
                    // Only a 401 body is parsed for a reason message; an empty or unparsable body
                    // gives none.
                    try
                    {
                        var err = Serializer.ToObject<ControllerErrorContract>(e.Body, null);
                        reason = err?.Message;
                    }
                    catch (FormatException)
                    {
                    }
				}

                // With a RADIUS state present, a 401 or 500 asks the caller to restart the
                // exchange and skips the generic message. For example, state set and 500 gives
                // RadiusReinitializeException, while state null and 401 gives
                // ErrorMessageException.
                if (info.State != null && (e.StatusCode == HttpResponseCode.Unauthorized || e.StatusCode == HttpResponseCode.InternalServerError))
				{
                    throw new RadiusReinitializeException(e, reason);
				}

				Log.Error($"Request to controller during OTP authentication has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
                // The invalid-input classification, together with the push and FIDO2 flags,
                // selects the displayed message; any reason parsed from a 401 body goes with it.
                var invalid = HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode);
                var errorMessage = ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, invalid);
                throw new ErrorMessageException(errorMessage, reason);
            }
        }
        /// <summary>
        /// Reports failure through the return value and errorMessage instead of throwing.
        /// errorMessage stays null only on success, and exceptions other than HTTP and IO
        /// propagate.
        /// </summary>
        public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage)
        {
            Log.Info($"Sending Password to controller. {info}]");

            errorMessage = null;

            if (!CoreApi.IsInitialized)
            {
                errorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
                return false;
            }

            try
            {
                var claimsToken = CoreApi.GetEnterPasswordClaimsToken(_tokenProvider.ClaimsToken, info);
                if (claimsToken != null)
                {
                    Log.Info($"Successfully got a new claims token with Password for {info.RemedyProperties.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = claimsToken;
                    return true;
                }
                errorMessage = new ErrorMessage(DisplayMessages.InternalError);

            }
            catch (HttpException e)
            {
                Log.Error("Request to controller during Password authentication has been rejected. " +
                          $"Reason: (HTTP {e.StatusCode}) {e.Message}");
                string message = DisplayMessages.InternalError;

                // Only invalid-input codes get a specific message, chosen in order: SAML if a SAML
                // token is present, then certificate if signed data exists, else invalid password.
                // All other codes give the internal error.
                if (HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode))
                {
                    if (!string.IsNullOrEmpty(info.SamlToken))
                    {
                        message = DisplayMessages.SamlFailed;
                    }
                    else if (info.SignedData != null)
                    {
                        message = DisplayMessages.CertificateFailed;
                    }
                    else
                    {
                        message = DisplayMessages.InvalidPassword;
                    }
                }

                errorMessage = new ErrorMessage(message);
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during Password authentication has failed. Reason: " + e.Message);
                // The raw IO exception message is shown to the user.
                errorMessage = new ErrorMessage(e.Message);
            }
            return false;
        }

        private void UpdateDnsSettings(AuthenticationResponse authenticationResponse)
        {
            DnsSettings incomingDnsSettings = new DnsSettings(
                authenticationResponse.DnsServers,
                authenticationResponse.DnsSearchDomains,
                authenticationResponse.BlockLocalDnsRequests);

            // Identical settings in repeated responses raise no event; only a difference replaces
            // the stored value and notifies.
            if (!DnsSettings.Equals(incomingDnsSettings))
            {
                DnsSettings = incomingDnsSettings;
                OnDnsSettingsChanged?.Invoke();
            }
        }

        private void UpdateFipsSettings(bool fipsEnabled)
        {
            // Logs only the raw flag value, before comparing.
            Log.Debug(fipsEnabled.ToString());
            if (FipsEnabled != fipsEnabled)
            {
                FipsEnabled = fipsEnabled;
                OnFipsEnabledChanged?.Invoke(fipsEnabled);
            }
        }
    }
}
