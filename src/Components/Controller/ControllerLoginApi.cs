/*
 * Sets up the connection to a controller server and runs the login that obtains the claims,
 * entitlement and VPN tokens, turning most failures into an ErrorMessageException with a display
 * message. InitializeController stores the URL, gets and checks the CA certificate, initializes
 * the core API and looks up an identity provider for the caller. Login then stores that provider
 * and runs the claims, entitlement and VPN steps in that order. When the controller asks for an
 * on-boarding OTP, Login rethrows OnBoardingOtpException, and LoginWithOnBoardingOtp resumes with
 * the same stored URL and provider. CleanUp clears both fields and the login tokens.
 */
using System;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Openssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerLoginApi : IControllerLoginApi
    {
        #region Fields

        // Login related fields
        private ControllerUrl _controllerUrl;
        /// <summary>
        /// Set by Login from the login data, not by InitializeController, which only hands the
        /// provider back through an out parameter. The token steps and LoginWithOnBoardingOtp
        /// refuse to run until it is set.
        /// </summary>
        private IdentityProvider _identityProvider;

        // Injections
        private readonly ControllerApi _controllerApi;
        private readonly ICertificateProvider _certificateProvider;
        private readonly Client.App.Interfaces.ISecureStorage _secureStorage;
        private readonly ITokenProvider _tokenProvider;
        private readonly DeviceInfo _deviceInfo;

        #endregion Fields

        #region Constructor

        public ControllerLoginApi(ControllerApi controllerApi, ICertificateProvider certificateProvider,
            Client.App.Interfaces.ISecureStorage secureStorage, ITokenProvider tokenProvider, DeviceInfo deviceInfo)
        {
            _controllerApi = controllerApi;
            _certificateProvider = certificateProvider;
            _secureStorage = secureStorage;
            _tokenProvider = tokenProvider;
            _deviceInfo = deviceInfo;
        }

        #endregion Constructor

        #region Private Methods

        /// <summary>
        /// Clears the claims token and authorization data on the token provider, plus the
        /// certificate provider's login tokens. Every failing path of Login calls it, and so does
        /// CleanUp, so that a half-finished login leaves no tokens behind.
        /// </summary>
        private void CleanLoginTokens()
        {
            _tokenProvider.ClaimsToken = null;
            _tokenProvider.AuthorizationData = null;
            _certificateProvider.CleanLoginTokens();
        }

        /// <summary>
        /// Throws InvalidOperationException rather than ErrorMessageException, so none of Login's
        /// handlers map it and it reaches the caller unchanged, without a token cleanup.
        /// </summary>
        private void IsOperationValid(bool checkAll = false)
        {
            if (_controllerUrl == null)
            {
                Log.Error("Login called without Controller URL.");
                throw new InvalidOperationException();
            }

            // Login uses the short check because it assigns the identity provider itself right
            // after this call.
            if (!checkAll) return;

            if (_identityProvider == null)
            {
                Log.Error("Login called without Identity Provider.");
                throw new InvalidOperationException();
            }
        }

        #endregion Private Methods

        #region Login

        public bool IsControllerInitialized()
        {
            // Both fields are set only after InitializeController and a later Login since the last
            // CleanUp; the API's own initialized flag must also be true.
            return _controllerUrl != null && _identityProvider != null && _controllerApi.IsInitialized;
        }

        /// <summary>
        /// SetNewController must run first because the provider lookup goes through the core API it
        /// initializes. The fingerprint from the URL is compared only when a new certificate was
        /// returned. When the existing CA was reused or a migration succeeded, the check is skipped
        /// and caFingerprint is ignored.
        /// </summary>
        public void InitializeController(ControllerUrl controllerUrl, string caFingerprint, string identityProviderName,
            out IdentityProvider identityProvider, out string newCertificate)
        {
            SetNewController(controllerUrl, out newCertificate);

            // Check CA certificate fingerprint against the expected one from the URL.
            if (newCertificate != null)
            {
                var newFingerprint = OpenSslProvider.GetCertificateFingerprintSha256(newCertificate);
                // This is an exact, case-sensitive string comparison, so caFingerprint must use
                // the same format that GetCertificateFingerprintSha256 produces.
                if (newFingerprint != caFingerprint)
                {
                    Log.Info("CA fingerprint does not match the one from the URL.");
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }

                Log.Info("CA fingerprint verified.");
            }

            identityProvider = FetchIdentityProvider(identityProviderName);
            Log.Info($"Identity Provider {identityProviderName} found.");
        }

        /// <summary>
        /// Maps every setup failure to a display message. It returns normally only when the core
        /// API was initialized, either with a CA or after a successful migration to the next CA.
        /// </summary>
        private void SetNewController(ControllerUrl controllerUrl, out string newCertificate)
        {
            _controllerUrl = controllerUrl;
            Log.Debug($"HostInfo '{controllerUrl}'");
            try
            {
                newCertificate =
                    _certificateProvider.RetrieveCaCertificate(controllerUrl, _controllerApi.CoreApi, _secureStorage);
                try
                {
                    // When retrieval gave no new certificate, the certificate provider's current
                    // CaCertificate is used instead.
                    _controllerApi.CoreApi.Initialize(controllerUrl, newCertificate ?? _certificateProvider.CaCertificate);
                }
                catch (CertificateInvalidException)
                {
                    // Clearing the certificate here makes InitializeController skip the
                    // fingerprint check after a migration.
                    newCertificate = null;
                    if (_controllerApi.MigrateNextCaCertificate(controllerUrl)) return;

                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }
            }
            catch (ApiVersionIncompatibleException e)
            {
                newCertificate = null;
                Log.Error($"Incompatible API version with controller '{controllerUrl}'. Details: {e.Message}]");
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException e)
            {
                Log.Error(
                    $"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. Details: {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }
            catch (HttpException e)
            {
                // Responses below 500 mean the host answered but refused, for example 404, and are
                // shown as NotAController. A 503, for example, becomes InternalError instead.
                if (e.StatusCode < 500)
                {
                    Log.Error(
                        $"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {e.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }

                Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (System.IO.IOException e)
            {
                Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {e.Message}");
                // The I/O error text is shown to the user as it is.
                throw new ErrorMessageException(e.Message);
            }

            // All requests to the Controller server validate the SSL certificate with the CA certificate previously retrieved and saved
        }

        /// <summary>
        /// Tries the provider name first and falls back to the display name. Only when both lookups
        /// return null is InvalidIdentityProvider raised.
        /// </summary>
        private IdentityProvider FetchIdentityProvider(string identityProviderName)
        {
            try
            {
                var provider = _controllerApi.FindIdentityProviderByName(identityProviderName);
                if (provider == null)
                {
                    provider = _controllerApi.FetchIdentityProviderByDisplayName(identityProviderName);
                    if (provider == null)
                    {
                        Log.Info($"Identity Provider {identityProviderName} could not be found.");
                        throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
                    }
                }

                return provider;
            }
            catch (HttpException e)
            {
                // The status code is split at 500 the same way as in SetNewController.
                if (e.StatusCode < 500)
                {
                    Log.Error(
                        $"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {e.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }

                Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        public void Login(LoginData loginData, AuthenticationDisplayMessages displayMessages)
        {
            IsOperationValid();
            // Stored before the attempt so that it outlives a failure. LoginWithOnBoardingOtp and
            // the token steps need it after Login throws OnBoardingOtpException.
            _identityProvider = loginData.IdentityProvider;

            Log.Info($"Logging in using '{_identityProvider.Name}'.");
            try
            {
                // The three steps run in this order, and the first failure skips the remaining
                // ones.
                LoginController(loginData, displayMessages);
                RetrieveEntitlementToken(loginData);
                UpdateVpnToken();
                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (ErrorMessageException)
            {
                Log.Debug("Failed to login.");
                CleanLoginTokens();
                throw;
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (HttpSeeOtherException e)
            {
                Log.Info($"Redirection to an external identity provider is received. URL: {e.Location}");
                // The redirect location goes to the provider before the tokens are cleared. The
                // exception is then rethrown so the caller can act on it.
                _identityProvider.SeeOther(e.Location);
                CleanLoginTokens();
                throw;
            }
            catch (OnBoardingOtpException)
            {
                Log.Info("Two factor authentication required for on-boarding.");
                CleanLoginTokens();
                // The tokens are cleared, but the URL and provider stay set for the OTP retry.
                throw;
            }
            catch (CertificateInvalidException e)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
                CleanLoginTokens();
                throw new ErrorMessageException(e.Message);
            }
        }

        /// <summary>
        /// Unlike Login, this path clears no tokens on failure. It uses the provider stored by the
        /// earlier Login rather than the one in loginData, and lets ErrorMessageException and
        /// RadiusReinitializeException through unchanged.
        /// </summary>
        public void LoginWithOnBoardingOtp(LoginData loginData, string otp, ref bool canceled)
        {
            IsOperationValid(true);
            try
            {
                LoginControllerOnBoarding(loginData.OnBoardingOtpSeed, otp, ref canceled);
                RetrieveEntitlementToken(loginData);
                UpdateVpnToken();
                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException e)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
        }

        /// <summary>
        /// Clears the certificate provider's login tokens before authenticating. A password warning
        /// in the response is queued as a consumable on the login data.
        /// </summary>
        private void LoginController(LoginData loginData, AuthenticationDisplayMessages authenticationDisplayMessage)
        {
            Log.Info("Authenticating for the first time. " + loginData.IdentityProvider.Name);
            _certificateProvider.CleanLoginTokens();

            try
            {
                var postAuthResponse = _controllerApi.UpdateClaimsToken(loginData.IdentityProvider);
                if (postAuthResponse.PasswordWarning != null)
                {
                    loginData.Consumables.Add(new PasswordWarningConsumable(postAuthResponse.PasswordWarning.Message,
                        postAuthResponse.PasswordWarning.Expires));
                }
            }
            catch (CertificateInvalidException)
            {
                if (!_controllerApi.MigrateNextCaCertificate(_controllerUrl)) throw;

                // Retried once after migrating to the next CA, through the same error mapping and
                // password warning; the next CA is then used up, so a second certificate failure
                // propagates.
                LoginController(loginData, authenticationDisplayMessage);
            }
            catch (HttpSeeOtherException)
            {
                // Listed before the general HttpException handler so that a redirect is not turned
                // into InternalError and instead reaches Login's redirect handling.
                throw;
            }
            catch (HttpNotAcceptableException e)
            {
                // Wrapping it lets Login's ApiVersionIncompatibleException handler report
                // ApiIncompatibleError.
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (System.IO.IOException e)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' during login has failed. Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpUnauthorizedException)
            {
                Log.Warn($"Authentication to '{_controllerUrl}' failed on first login.");
                Log.Warn(authenticationDisplayMessage.AuthenticationFailed);
                // The failure text comes from the caller's display messages rather than from
                // DisplayMessages.
                throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed);
            }
            catch (HttpPreconditionFailedException e)
            {
                // A 412 response carries an on-boarding error body. When an OTP is required, its
                // message and username travel in OnBoardingOtpException; otherwise
                // OnBoardingFailedError is shown.
                var result = Serializer.ToObject<OnBoardingRestErrorContract>(e.Body);
                if (result.OtpRequired)
                {
                    throw new OnBoardingOtpException {OtpMessage = result.OtpMessage, Username = result.Username};
                }

                Log.Warn($"On-boarding failed on the controller '{_controllerUrl}'. " + result.Message);
                throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
            }
            catch (HttpException e)
            {
                Log.Error(
                    $"Request to controller '{_controllerUrl}' during login has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                throw new ErrorMessageException(e.Message);
            }
            catch (ArgumentException e)
            {
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + $" ({e.Message})");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// Sends the OTP together with the device info, the Radius state and the seed's timeout. On
        /// success it hands the response and a cookie key to post-authentication handling.
        /// </summary>
        private void LoginControllerOnBoarding(IOtpSeed seed, string otp, ref bool canceled)
        {
            Log.Info("Sending on-boarding OTP to controller.");
            try
            {
                // Push and send password OTP
                if (seed is PushOtp {SendPassword: true}
                    && _identityProvider is CredentialProvider credsProvider)
                {
                    // A push seed with SendPassword set sends the credential provider's password
                    // in place of the given otp. Other providers send otp unchanged.
                    otp = credsProvider.Credentials.Password;
                }

                // Radius OTP challenge response sent to the controller together with the state
                var state = (seed as RadiusChallenge)?.State;

                // Cookie is stored after authentication succeeds.
                var response = _controllerApi.CoreApi.OnBoardWithOtp(_identityProvider, _deviceInfo, otp, state,
                    (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                // No need to handle CertificateInvalid exception here because it was a previous request to controller.
                var onBoardingCookieKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(
                    _certificateProvider.CaCertificate, _identityProvider, _deviceInfo);

                // Push notification request may block the client for 10 minutes. If the user had canceled by hitting cancel,
                // clicking away from the dialog for example, the new on-boarding cookie should be stored but the authentication
                // response should be discarded, allowing the on-boarding to finish.
                // In case of unattended (delegated) on-boarding, this cancelled flag is used to indicate whether the client should log-in
                // again, however in the unattended on-boarding scenario we don't retrieve an authentication response here because there is no service user associated with the device.
                if (canceled && onBoardingCookieKey != null)
                {
                    Log.Info(
                        "On-boarding with OTP succeeded but the user had canceled the OTP. Discarding the authentication response but storing the on-boarding cookie.");
                    _secureStorage.StoreOnBoardingCookie(onBoardingCookieKey, response.OnBoardingCookie);
                    return;
                }
                Log.Info("Successfully on-boarded with OTP.");
                _controllerApi.HandlePostAuthentication(response, onBoardingCookieKey);
                // The provider's token is discarded only after post-authentication has been
                // handled.
                _identityProvider.DiscardToken();
            }
            catch (System.IO.IOException e)
            {
                Log.Error("Connection to controller during on-boarding OTP authentication has failed. Reason: " +
                          e.Message);
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e) when (!(e is HttpPreconditionFailedException))
            {
                string errorMessage = null;
                // Only a 401 body is parsed for a server message, which is passed as the second
                // argument of the error.
                if (e.StatusCode == HttpResponseCode.Unauthorized)
                {
                    var result = Serializer.ToObject<ControllerErrorContract>(e.Body);
                    errorMessage = result.Message;
                }

                var state = (seed as RadiusChallenge)?.State;
                // With a non-empty Radius state, a 401 or a 500 raises RadiusReinitializeException
                // instead of the usual OTP message.
                if (!string.IsNullOrEmpty(state) && (e.StatusCode == HttpResponseCode.Unauthorized ||
                                                     e.StatusCode == HttpResponseCode.InternalServerError))
                {
                    throw new RadiusReinitializeException(e, errorMessage);
                }

                Log.Error(
                    $"Request to controller during on-boarding OTP authentication has been rejected." +
                    $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                bool isInvalidInput = HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode);
                // isInvalidInput feeds the isGlobal parameter. For example, an invalid-input
                // status with a push seed gives AdditionalAuthenticationFailed, while any status
                // that is not invalid input gives InternalError.
                string displayMessage = ControllerOtp.GetOtpErrorMessage(seed is PushOtp, seed is FIDO2Otp, isInvalidInput);
                throw new ErrorMessageException(displayMessage, errorMessage);
            }
            catch (ArgumentException e)
            {
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + $" ({e.Message})");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// Requires both the URL and the provider. Receiving zero tokens counts as a failure with
        /// NoEntitlementToken, and only on success is the message of the day queued.
        /// </summary>
        private void RetrieveEntitlementToken(LoginData loginData)
        {
            IsOperationValid(true);
            try
            {
                Log.Info("Getting entitlement tokens for the first time.");
                var authorizationData = _controllerApi.UpdateEntitlementTokens();
                if (authorizationData.Tokens.Count > 0)
                {
                    Log.Debug("Successfully retrieved entitlement token(s) during login.");
                    ParseMotd(loginData, authorizationData);
                    return;
                }

                Log.Info("No entitlement token could be retrieved during login.");
                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
            }
            catch (System.IO.IOException e)
            {
                Log.Error(
                    $"Retrieving new entitlement token from '{_controllerUrl}' during login has failed. Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpLicenseException)
            {
                Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");
                throw new ErrorMessageException(DisplayMessages.LicenseError);
            }
            catch (HttpException e)
            {
                Log.Error(
                    $"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected." +
                    $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                // Unlike the claims step, this shows the HTTP error text itself rather than
                // InternalError.
                throw new ErrorMessageException(e.Message);
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        private void ParseMotd(LoginData loginData, AuthorizationData authorizationData)
        {
            // A null or empty message adds no consumable.
            if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
            {
                loginData.Consumables.Add(MotdConsumable.GetFullScreen(authorizationData.MessageOfTheDay));
            }
        }

        private void UpdateVpnToken()
        {
            IsOperationValid(true);
            try
            {
                Log.Info("Updating vpn certificate.");
                // A false result means no certificate was obtained, which is reported as
                // LoginFailed.
                if (_controllerApi.UpdateVpnCertificate(_controllerUrl))
                {
                    Log.Debug("Successfully retrieved vpn certificate during login.");
                    return;
                }

                Log.Info("Vpn certificate could not be retrieved during login.");
                throw new ErrorMessageException(DisplayMessages.LoginFailed);
            }
            catch (System.IO.IOException e)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has failed." +
                          " Reason: " + e.Message);
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
        }

        #endregion Login

        #region On-Boarding

        public IOtpSeed InitializeOnBoardingOtpSeed()
        {
            // Performs no IsOperationValid check. It passes the current URL and the stored
            // provider, so it depends on an earlier Login having set the provider.
            return _controllerApi.InitializeOnBoardingOtpSeed(_controllerUrl, _deviceInfo, _identityProvider);
        }

        #endregion On-Boarding

        #region Clean up

        public void CleanUp()
        {
            // Reset login controller connection data, otherwise toggling login from failed to another identity provider is impossible.
            CleanLoginTokens();
            // With both fields null, IsControllerInitialized returns false and the login steps
            // throw InvalidOperationException until InitializeController and Login run again.
            _controllerUrl = null;
            _identityProvider = null;
            _controllerApi.CleanUp();
        }

        #endregion Clean up
    }
}
