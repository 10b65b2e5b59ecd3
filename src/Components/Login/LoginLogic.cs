/*
 * Runs a sign-in as a poll loop: the caller invokes Process repeatedly, and each call moves one
 * step and reports true only on the call that signs in. The state between calls is the current
 * request (_action), the shared LoginData (whose IdentityProvider and OnBoardingOtpSeed are
 * written here) and the flags. The controller lookup runs lazily on the first call. A SAML token
 * arriving through the OnSamlTokenReceived event is parked and picked up by the next call. Dispose
 * ends the loop: it runs after a successful sign-in or when setup is about to change, and after it
 * every Process call returns false.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Login
{
    /// <summary>
    /// One sign-in with the selected profile. It puts the login action of the profile's identity
    /// provider into the ActionCenter, answers it from the stored configuration where it may
    /// (auto-login, PLAP), and on each submission runs the controller sign-in; on-boarding with a
    /// one-time password and the SAML redirect continue it with their own steps. A cancelled step
    /// goes back to the sign-in form.
    /// </summary>
    public class LoginLogic
    {
        /// <summary>
        /// Shared with ControllerLoginApi. Initialize sets IdentityProvider, RequestOnBoardingOtp
        /// sets OnBoardingOtpSeed, and both are read again on later sign-in calls.
        /// </summary>
        private readonly LoginData _loginData;
        private readonly bool _isPlap;
        private readonly ControllerLoginApi _controllerLoginApi;
        private readonly IActionCenterProvider _actionCenter;
        private readonly IAppLauncher _appLauncher;
        private readonly ISecureStorage _secureStorage;
        private readonly IConfiguratorManager _configuratorManager;

        /// <summary>
        /// Cleared on first use, so the stored configuration answers at most one login action per
        /// LoginLogic.
        /// </summary>
        private bool _shouldAutoLogin;
        /// <summary>
        /// Stays false until InitializeController succeeds; until then Process returns false
        /// without touching the action.
        /// </summary>
        private bool _initialized;
        private bool _disposed;
        /// <summary>
        /// The one request this login keeps in the ActionCenter. RequestInput swaps it and removes
        /// the previous one.
        /// </summary>
        private LoginAction _action;
        /// <summary>
        /// Written by the event handler, then read and cleared by Process; volatile makes the write
        /// visible to the thread that runs Process.
        /// </summary>
        private volatile string _samlToken;

        public LoginLogic(LoginData loginData, bool shouldAutoLogin, bool isPlap, ControllerLoginApi controllerLoginApi,
            IActionCenterProvider actionCenter, IAppLauncher appLauncher, ISecureStorage secureStorage,
            IConfiguratorManager configuratorManager)
        {
            _loginData = loginData;
            _shouldAutoLogin = shouldAutoLogin;
            _isPlap = isPlap;
            _controllerLoginApi = controllerLoginApi;
            _actionCenter = actionCenter;
            _appLauncher = appLauncher;
            _secureStorage = secureStorage;
            _configuratorManager = configuratorManager;
            // Both subscriptions are undone in Dispose; without that the ActionCenter would keep
            // this object alive and keep calling it.
            _actionCenter.SetupLogic.OnSamlTokenReceived += HandleSamlToken;
            // A changed setup sends the business logic back to setup, which drops this login.
            _actionCenter.SetupLogic.OnSetupWillBeUpdated += Dispose;
        }

        /// <summary>
        /// One step; true once signed in. The logout error is shown with the first login action.
        /// </summary>
        public bool Process(ErrorMessage logoutErrorMessage, bool removeCredentialsOnLogout)
        {
            if (_disposed)
                return false;

            // The logout message goes only to the very first login action (_action null). After a
            // failed lookup _action exists, so a retry passes null and the old logout text is not
            // shown again.
            if (!_initialized && !Initialize(_action == null ? logoutErrorMessage?.Message : null))
                return false;

            // A received token wins over the action's state. It is cleared before SignIn so each
            // token is tried once. With a non-SAML provider the token stays parked.
            if (_samlToken != null && _loginData.IdentityProvider is SamlProvider samlProvider)
            {
                samlProvider.SamlToken = _samlToken;
                _samlToken = null;
                return SignIn();
            }

            if (_action.State == ActionState.Cancelled)
            {
                // The cancelled action is replaced by a fresh one of the provider's type, with no
                // error.
                RequestInput(CreateLoginAction(_loginData.IdentityProvider), null);
            }

            if (_shouldAutoLogin)
            {
                _shouldAutoLogin = false;
                AnswerFromConfiguration(removeCredentialsOnLogout);
            }

            // SignIn runs only when TakeSubmission returns true; otherwise this step ends with
            // false.
            return _action.TakeSubmission() && SignIn();
        }

        public void Dispose()
        {
            // Set first, so any Process call made after Dispose returns at once.
            _disposed = true;
            _actionCenter.SetupLogic.OnSamlTokenReceived -= HandleSamlToken;
            _actionCenter.SetupLogic.OnSetupWillBeUpdated -= Dispose;
            if (_action != null)
            {
                _actionCenter.RemoveRequest(_action);
            }
        }

        /// <summary>
        /// Looks the controller and the profile's identity provider up; after a failure the error
        /// waits with a login action until the user submits again.
        /// </summary>
        private bool Initialize(string error)
        {
            // After a failed lookup, the retry waits for the user to submit the waiting action. On
            // the first call, _action is null and the lookup runs immediately.
            if (_action != null && !_action.TakeSubmission())
                return false;

            var profile = _actionCenter.AppSettings.Setup.SelectedProfile;
            try
            {
                // With no selected profile, null is passed for both the fingerprint and the
                // provider name. The returned certificate is discarded.
                _controllerLoginApi.InitializeController(_loginData.ControllerUrl, profile?.CaFingerprint,
                    profile?.IdentityProviderName, out var identityProvider, out _);
                _loginData.IdentityProvider = identityProvider;
            }
            catch (ErrorMessageException e)
            {
                // Keeps the current action if there is one, so the new error replaces the old;
                // otherwise a credentials form carries the error.
                RequestInput(_action ?? new CredentialsLoginAction(), e.Message);
                return false;
            }

            _initialized = true;
            RequestInput(CreateLoginAction(_loginData.IdentityProvider), error);
            if (_loginData.IdentityProvider is SamlProvider && _actionCenter.AppSettings.AutoSaml)
            {
                // The SAML action is submitted here, so TakeSubmission later in this same Process
                // call can start the sign-in without user input.
                _action.SubmitWithLinks(false);
            }
            return true;
        }

        private LoginAction CreateLoginAction(IdentityProvider identityProvider)
        {
            switch (identityProvider)
            {
                case SamlProvider _:
                    return new SamlLoginAction();
                case ClientCertificateProvider _:
                    // The certificate's Thumbprint becomes the entry's Id. PrepareIdentityProvider
                    // later finds the chosen certificate by matching that Id.
                    return new CertificateLoginAction
                    {
                        Certificates = _secureStorage.FetchCertificates()
                            .Select(certificate => new SecureCertificate { Id = certificate.Thumbprint, Name = certificate.Subject })
                            .ToList()
                    };
                default:
                    return new CredentialsLoginAction();
            }
        }

        /// <summary>
        /// Auto-login answers with the remembered credentials, PLAP through the configurator; a
        /// provider that needs the user leaves the action waiting.
        /// </summary>
        private void AnswerFromConfiguration(bool removeCredentialsOnLogout)
        {
            // A ProviderNotSupportedException is only logged, and the action stays up for the user
            // to answer.
            try
            {
                // PLAP takes precedence over remembered credentials.
                if (_isPlap)
                {
                    _action.PlapResponse(_configuratorManager);
                }
                else if (!removeCredentialsOnLogout && _actionCenter.AppSettings.Setup.SelectedProfile?.RememberMe == true &&
                         _configuratorManager.GetCredentials() != null)
                {
                    _action.ServiceResponse(_configuratorManager);
                }
            }
            catch (ProviderNotSupportedException e)
            {
                Log.Info($"No automatic login: {e.Message}");
            }
        }

        private bool SignIn()
        {
            try
            {
                // A pending on-boarding OTP action continues the on-boarding; every other action
                // runs the full login.
                if (_action is OnBoardingOtpAction otpAction)
                {
                    var canceled = false;
                    // The OTP is used when present, otherwise the FIDO2 PIN.
                    _controllerLoginApi.LoginWithOnBoardingOtp(_loginData, otpAction.Otp ?? otpAction.Fido2Pin, ref canceled);
                }
                else
                {
                    // Fills the provider from the action before Login reads it.
                    PrepareIdentityProvider();
                    _controllerLoginApi.Login(_loginData,
                        new AuthenticationDisplayMessages(_loginData.IdentityProvider.AuthenticationFailureMessage));
                }
            }
            catch (ErrorMessageException e)
            {
                if (_action is OnBoardingOtpAction otpAction)
                {
                    // The extra text is set, or cleared, on each failure, so a stale one does not
                    // remain.
                    otpAction.ExtraErrorMessage = e.ExtraMessage == null ? null : new ErrorMessage(e.ExtraMessage);
                }
                // The same action is shown again with the controller's error, so the user can
                // correct it and resubmit.
                RequestInput(_action, e.Message);
                return false;
            }
            catch (RadiusReinitializeException e)
            {
                // A RADIUS restart and an on-boarding demand both fetch a new seed and show a new
                // OTP action; the exception's text is preferred as the message.
                RequestOnBoardingOtp(e.Reason);
                return false;
            }
            catch (OnBoardingOtpException e)
            {
                RequestOnBoardingOtp(e.OtpMessage);
                return false;
            }
            catch (HttpSeeOtherException e)
            {
                // The redirect target opens through the app launcher and this step returns false.
                // For a SAML provider, the sign-in resumes when a token arrives through
                // HandleSamlToken.
                Log.Info("Waiting for the sign-in at the identity provider.");
                if (_action is SamlLoginAction samlAction)
                {
                    samlAction.LoginInProgress = true;
                }
                _appLauncher.Launch(e.Location, _loginData.IdentityProvider.Name);
                return false;
            }

            // After success the login action is removed and the events are unsubscribed, so only
            // this call returns true.
            RememberCredentials();
            Dispose();
            return true;
        }

        private void PrepareIdentityProvider()
        {
            switch (_loginData.IdentityProvider)
            {
                // When the provider and action types do not match (for example SAML), the provider
                // is left as it is.
                case CredentialProvider credentialProvider when _action is CredentialsLoginAction credentialsAction:
                    credentialProvider.Credentials = credentialsAction.UseStoredCredentials
                        ? _configuratorManager.GetCredentials()
                        : new Credentials(credentialsAction.Username, credentialsAction.Password);
                    break;
                case ClientCertificateProvider certificateProvider when _action is CertificateLoginAction certificateAction:
                    // With no selection, or a certificate no longer in storage, both Certificate
                    // and SignedData become null.
                    var certificate = _secureStorage.FetchCertificates()
                        .FirstOrDefault(c => c.Thumbprint == certificateAction.SelectedCertificate?.Id);
                    certificateProvider.Certificate = certificate;
                    certificateProvider.SignedData = certificate == null ? null : SignedData.Create(certificate);
                    break;
            }
        }

        private void RememberCredentials()
        {
            // Only an AuthenticationLoginAction with RememberMe ticked is remembered.
            if (!(_action is AuthenticationLoginAction authenticationAction) || !authenticationAction.RememberMe)
                return;

            // Credentials are stored only for a credential provider, while the profile's
            // RememberMe flag is set for any provider.
            if (_loginData.IdentityProvider is CredentialProvider credentialProvider)
            {
                _secureStorage.StoreCredentials(credentialProvider.Credentials);
            }
            _actionCenter.AppSettings.Setup.SetRememberMe(true);
        }

        private void RequestOnBoardingOtp(string message)
        {
            // The seed is kept in LoginData for the following LoginWithOnBoardingOtp.
            var seed = _controllerLoginApi.InitializeOnBoardingOtpSeed();
            _loginData.OnBoardingOtpSeed = seed;
            // Only an OtpSeedWithTimeout supplies the enrolment secret, barcode and URL; other
            // seeds leave them null.
            var enrolment = seed as OtpSeedWithTimeout;
            RequestInput(new OnBoardingOtpAction
            {
                Message = message ?? (seed as RadiusChallenge)?.Message,
                Secret = enrolment?.Secret,
                Barcode = enrolment?.Barcode,
                OtpAuthUrl = enrolment?.OtpAuthUrl,
                Push = seed is PushOtp,
                FIDO2 = seed is FIDO2Otp,
                FIDO2PinRequired = (seed as FIDO2Otp)?.PinRequired ?? false
            }, null);
        }

        /// <summary>
        /// Shows the action (replacing the current one) with the error, waiting for the user.
        /// </summary>
        private void RequestInput(LoginAction action, string error)
        {
            // Showing the same action again keeps its request; only a different one replaces it.
            if (_action != null && _action != action)
            {
                _actionCenter.RemoveRequest(_action, true);
            }
            _action = action;
            if (action is SamlLoginAction samlAction)
            {
                // The next submission opens the identity provider's page again, without the refused token.
                samlAction.LoginInProgress = false;
                _loginData.IdentityProvider.DiscardToken();
            }
            // A null or empty error clears the previous message.
            action.ErrorMessage = string.IsNullOrEmpty(error) ? null : new ErrorMessage(error);
            action.Authenticating = false;
            _actionCenter.RequestNewInput(action);
        }

        private void HandleSamlToken(string samlToken)
        {
            // Only parked here; the next Process call hands the token to the SAML provider and
            // signs in.
            _samlToken = samlToken;
        }
    }
}
