/*
 * Runs one controller session step each time a backoff timeout elapses. Process arms the timeout,
 * then InternalProcess walks a token state machine: it initializes the API fetcher, refreshes or
 * renews the claims token, fetches entitlement tokens, checks for a next CA certificate and
 * updates the VPN certificate. The state is kept in _tokenUpdateStatus together with validity
 * flags read and written on the shared token provider. Process catches and logs most failures, and
 * certificate errors switch the CA force-update mode for the next attempt. Renewals that need the
 * user are handed to the user action lifecycle as consumables, whose callbacks move the state
 * forward.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Shared.Base;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Openssl.Exceptions;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerLogic
    {
        /// <summary>
        /// Consecutive IO or HTTP failures allowed while a token is expired before logout. Every
        /// successful or unauthorized token request resets the counter to this value.
        /// </summary>
        private const int MaxTokenUpdateRetries = 5;

        private readonly ControllerUrl _controllerUrl;
        private readonly IdentityProvider _identityProvider;
        /// <summary>
        /// Starts true, so the next CA certificate is fetched once the first claims token exists.
        /// It is set again after each successful claims token update and cleared once the
        /// certificate has been retrieved.
        /// </summary>
        private bool _checkNextCaCertificate = true;
        private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        /// <summary>
        /// Gates Process. Each tick re-arms it with Normal behavior before doing any work, and
        /// switches it to Inactive only when InternalProcess returns without throwing.
        /// </summary>
        private readonly Timeout _controllerTimeout;
        private readonly ControllerApi _controllerApi;
        private readonly bool _isService;
        /// <summary>
        /// Current step of the token state machine. Only successful refresh and entitlement updates
        /// set it back to NoUpdate.
        /// </summary>
        private TokenUpdateStatus _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
        private int _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;

        public LogicStatus Status { get; private set; }
        public event LogoutDelegate OnLogout;

        /// <summary>
        /// Usual path: RefreshClaimsToken or UpdateClaimsToken, then UpdateEntitlement, then
        /// NoUpdate. StartTokenRenewal and TokenRenewalOngoing come before UpdateClaimsToken when
        /// the identity provider needs UI action.
        /// </summary>
        private enum TokenUpdateStatus
        {
            NoUpdate,
            UpdateEntitlement,
            UpdateClaimsToken,
            StartTokenRenewal,
            /// <summary>
            /// While in this state none of the update steps match, so nothing happens until the
            /// renewal consumable's callback sets UpdateClaimsToken.
            /// </summary>
            TokenRenewalOngoing,
            RefreshClaimsToken
        }

        public ControllerLogic(bool isService, ControllerUrl controllerUrl, IdentityProvider identityProvider,
            ControllerApi controllerApi, UserActionLifeCycleLogic userActionLifeCycleLogic,
            ITokenProvider tokenProvider, ICertificateProvider certificateProvider)
        {
            _isService = isService;
            _controllerUrl = controllerUrl;
            _identityProvider = identityProvider;
            _controllerApi = controllerApi;
            _userActionLifeCycleLogic = userActionLifeCycleLogic;

            _tokenProvider = tokenProvider;

            // Both tokens start as Valid, so early ticks request no tokens until a validity flag
            // is changed.
            Status = LogicStatus.Working;
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;

            _controllerTimeout = TimeoutSettings.CreateBackoffTimeout();
            _certificateProvider = certificateProvider;
        }

        public void Dispose()
        {
            _controllerApi.CleanUp();
        }

        public void Process(Time currentTime)
        {
            // Set before the timeout check, so a tick skipped because the backoff has not elapsed
            // also reports Working. Idle is reported only after a fully successful pass.
            Status = LogicStatus.Working;

            if (!_controllerTimeout.HasTimedOut(currentTime)) return;
            try
            {
                // The timeout is re-armed before the work, so when InternalProcess throws, the
                // Normal backoff stays in force for the next attempt.
                _controllerTimeout.ActivateTimeout(currentTime, Timeout.Behavior.Normal);
                
                InternalProcess(_controllerUrl, _identityProvider);

                _controllerTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
                Status = LogicStatus.Idle;
            }
            catch (CertificateInvalidException cie)
            {
                // Switches the CA mode on each certificate failure. A failure in normal mode
                // selects NextCaCert for the next tick, and a failure while already on NextCaCert
                // goes back to NoUpdate.
                if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
                {
                    Log.Error(
                        $"SSL certificate of controller '{_controllerUrl}' is not accepted with next CA. Will try with the old CA. Reason: {cie.Message}");
                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                }
                else
                {
                    Log.Error(
                        $"SSL certificate of controller '{_controllerUrl}' is not accepted. Will check next CA certificate. Reason: {cie.Message}");
                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
                }

            }
            catch (HttpNotAcceptableException ncae)
            {
                // Unlike the other handled cases, this one propagates to the caller of Process.
                throw new ApiVersionIncompatibleException(ncae.Message, ncae);
            }
            catch (HttpPreconditionFailedException)
            {
                Log.Info($"On-boarding failure during claims token renewal at '{_controllerUrl}'. Will logout.");
                // An HTTP 412 response is treated as a need to on-board again, so the session is
                // logged out.
                OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.OnBoardingRequired));
            }
            catch (HttpInternalServerError isee)
            {
                Log.Error($"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. Message: {isee.Message}");
            }
            catch (HttpException he)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {he.Message}");
            }
            catch (IOException ioe)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {ioe.Message}");
            }
            catch (FormatException fe)
            {
                Log.Error($"JSON parsing error. {fe}");
            }
        }

        private void InternalProcess(ControllerUrl controllerUrl, IdentityProvider selectedProvider)
        {
            // When the next CA is forced and migration succeeds, the claims token is marked
            // Expired so a new one is obtained under the new CA.
            if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
            {
                if (_controllerApi.MigrateNextCaCertificate(controllerUrl))
                {
                    _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                }
            }

            // Evaluated before the decisions below, so the renewal is handed to the lifecycle only
            // once. The state then becomes TokenRenewalOngoing, which keeps the checks below from
            // changing it.
            if (_tokenUpdateStatus == TokenUpdateStatus.StartTokenRenewal)
            {
                _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
                _userActionLifeCycleLogic.Consume(new TokenRenewalConsumable(() => _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken));
            }

            // A new step is chosen only when no step is pending. Priority: NeedsRefresh leads to
            // refresh, a provider needing UI leads to StartTokenRenewal, and anything else leads
            // to a direct update. Example: claims token Expired with a UI provider gives
            // StartTokenRenewal on this tick and TokenRenewalOngoing on the next.
            if (_tokenProvider.ClaimsTokenValidity != TokenValidity.Valid && _tokenUpdateStatus == TokenUpdateStatus.NoUpdate)
            {
                if (_tokenProvider.ClaimsTokenValidity == TokenValidity.NeedsRefresh)
                {
                    _tokenUpdateStatus = TokenUpdateStatus.RefreshClaimsToken;
                }
                else if (selectedProvider.RequireUiAction)
                {
                    _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                }
                else
                {
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                }
            }

            // Checked after the claims token, so an invalid claims token always takes precedence
            // over entitlement updates.
            if (_tokenProvider.EntitlementTokensValidity != TokenValidity.Valid && _tokenUpdateStatus == TokenUpdateStatus.NoUpdate)
            {
                _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            }

            // Initialization excludes every other step on the same tick, so token work begins on
            // the next tick. It needs both a URL and a CA certificate.
            if (ShouldInitialize())
            {
                Log.Info("Initializing controller client.");

                _controllerApi.ReinitializeFetcher(controllerUrl, 4);
            }
            else
            {
                // The steps below run in sequence on one tick. A failed refresh sets
                // UpdateClaimsToken, so the full update runs immediately after. A successful
                // update sets UpdateEntitlement, so entitlements are fetched in the same pass.
                if (ShouldRefreshClaimsToken(selectedProvider))
                {
                    Log.Info("Refreshing claims token.");
                    try
                    {
                        ClaimsToken claimsToken = _controllerApi.CoreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);
                        Log.Info($"Refresh succeeded. Claims Token: [{claimsToken.Info}]");
                        Log.Debug("Raw claims token: [redacted]");
                        _tokenProvider.ClaimsToken = claimsToken;
                        _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
                    }
                    catch (HttpNotFoundException)
                    {
                        Log.Info("Controller doesn't support claims token refresh. Will get a new one.");
                        _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                        _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                    }
                    catch (HttpUnauthorizedException)
                    {
                        Log.Info("Controller didn't accept the claims token either. Will get a new one.");
                        _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                        _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                    }
                    catch (HttpException he)
                    {
                        Log.Warn("Unexpected HTTP response from the controller while refreshing the claims token. Reason: " + he.Message);
                        _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                        _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                    }
                }
                
                if (ShouldUpdateClaimsToken(selectedProvider))
                {
                    try
                    {
                        // On success the retry counter is reset, entitlements come next, the next
                        // CA check is re-enabled, and null is reported to the lifecycle to signal
                        // no error.
                        PostAuthenticationResponse response = _controllerApi.UpdateClaimsToken(selectedProvider);
                        if (response.PasswordWarning != null)
                        {
                            _userActionLifeCycleLogic.Consume(new PasswordWarningConsumable(response.PasswordWarning.Message, response.PasswordWarning.Expires));
                        }
                        _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
                        _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
                        _checkNextCaCertificate = true;
                        _userActionLifeCycleLogic.TokenRenewalResult(null);
                    }
                    catch (HttpUnauthorizedException)
                    {
                        _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
                        Log.Warn($"Authentication to '{controllerUrl}' failed while renewing claims token. Prompting user to re-authenticate.");
                        // Rejected credentials send the state back to StartTokenRenewal, so the
                        // next tick hands renewal to the user again along with the provider's
                        // failure message.
                        _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                        _userActionLifeCycleLogic.TokenRenewalResult(new ErrorMessage(_identityProvider.AuthenticationFailureMessage));
                    }
                    catch (ArgumentException ae)
                    {
                        Log.Warn($"Claims token update failed. {ae.Message}");
                        // The return ends the tick, so no entitlement or certificate steps run
                        // after the logout.
                        OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.PleaseContactYourAdministrator + " (" + ae.Message + ")"));
                        return;
                    }
                    catch (Exception ex) when (ex is CryptographicException || ex is HttpSeeOtherException)
                    {
                        // A CryptographicException and a See Other response are both handled as a
                        // redirect, and both restart the user-driven renewal.
                        Log.Info($"Authentication to '{controllerUrl}' has been redirected to an external SAML provider while renewing claims token. Prompting user to re-authenticate.");
                        _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                        _userActionLifeCycleLogic.TokenRenewalResult(new ErrorMessage(ex.Message));
                    }
                    catch (Exception ex) when (!_isService && _tokenProvider.ClaimsTokenValidity == TokenValidity.Expired && (ex is IOException || ex is HttpException))
                    {
                        // Counts down only for non-service clients with an expired claims token.
                        // Example: starting at 5, the fifth consecutive failure raises logout. The
                        // rethrow lets Process log the error and keeps the backoff active. In
                        // other cases the exception reaches Process without being counted.
                        _tokenUpdateRetriesLeft--;
                        if (_tokenUpdateRetriesLeft <= 0)
                        {
                            Log.Info($"Claims token could not be updated after {MaxTokenUpdateRetries} retries. Logging out.");
                            OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.ControllerConnectionError));
                        }
                        _userActionLifeCycleLogic.TokenRenewalResult(new ErrorMessage(ex.Message));
                        throw;
                    }
                }

                if (ShouldUpdateEntitlementToken())
                {
                    try
                    {
                        // An empty entitlement list logs out and skips the remaining steps of this
                        // tick.
                        if (_controllerApi.UpdateEntitlementTokens().Tokens.Count == 0)
                        {
                            OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.NoEntitlementToken));
                            return;
                        }
                        _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
                        // Success closes the cycle by returning to NoUpdate and resetting the
                        // retry counter that is shared with claims token updates.
                        if (_tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement) _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;

                    }
                    catch (HttpUnauthorizedException)
                    {
                        _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
                        Log.Info($"Entitlement token request to controller '{controllerUrl}' has been rejected. Claims token will be updated.");
                        // The claims token step has already run on this tick, so the replacement
                        // claims token is requested on the next tick.
                        _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                        _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                    }
                    catch (Exception ex) when (!_isService && _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired && (ex is IOException || ex is HttpException))
                    {
                        // Shares the counter with claims token failures, so failures on both paths
                        // count toward the same limit until a success resets it.
                        _tokenUpdateRetriesLeft--;
                        if (_tokenUpdateRetriesLeft <= 0)
                        {
                            Log.Info($"Entitlement token could not be renewed after {MaxTokenUpdateRetries} retries. Logging out.");
                            OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.ControllerConnectionError));
                        }
                        throw;
                    }
                }

                if (ShouldCheckNextCaCertificate())
                {
                    // Authenticates with the current claims token and runs once per successful
                    // claims token update.
                    _certificateProvider.RetrieveNextCaCertificate(controllerUrl, _controllerApi.CoreApi, _tokenProvider.ClaimsToken);
                    _checkNextCaCertificate = false;
                }

                if (ShouldUpdateVpnCertificate())
                {
                    // Uses the field URL, which is the same value Process passes in as the
                    // parameter.
                    _controllerApi.UpdateVpnCertificate(_controllerUrl);
                }
            }
        }

        /// <summary>
        /// Without a CA certificate nothing initializes, and every other Should check fails on
        /// IsInitialized, so the tick finishes as Idle without doing any work.
        /// </summary>
        private bool ShouldInitialize()
        {
            return !_controllerApi.IsInitialized && _controllerUrl != null && _certificateProvider.CaCertificate != null;
        }

        private bool ShouldRefreshClaimsToken(IdentityProvider selectedProvider)
        {
            // Both token update checks require an initialized API and a selected provider. A
            // pending step stays pending until both are present.
            if (!_controllerApi.IsInitialized || selectedProvider == null)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken;
        }

        private bool ShouldUpdateClaimsToken(IdentityProvider selectedProvider)
        {
            if (!_controllerApi.IsInitialized || selectedProvider == null)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken;
        }

        private bool ShouldUpdateEntitlementToken()
        {
            // Entitlements need an existing claims token, even when the state is
            // UpdateEntitlement.
            if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsToken == null)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement;
        }

        private bool ShouldUpdateVpnCertificate()
        {
            // Ignores _tokenUpdateStatus. It can therefore run while token steps are pending, as
            // long as the claims token exists and is not Expired; NeedsRefresh still qualifies.
            return _controllerApi.IsInitialized 
                && (_certificateProvider.VpnCertificate == null || _certificateProvider.CertificationForceUpdate == CertificationForceUpdate.VpnCert) 
                && _tokenProvider.ClaimsToken != null 
                && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired;
        }

        private bool ShouldCheckNextCaCertificate()
        {
            // Needs an initialized API and a claims token, because the retrieval authenticates
            // with that token.
            if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsToken == null)
            {
                return false;
            }

            return _checkNextCaCertificate;
        }
    }
}
