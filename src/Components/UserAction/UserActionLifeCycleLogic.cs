/*
 * Consume, from any thread, only enqueues items. Each Process drains the queue into ActionCenter
 * requests tracked in _actions, then sweeps those requests for dismissals, submitted answers and
 * finished background OTP checks. Answers go to IRemedyActionHandler: success withdraws the
 * request, and failure writes an error and requests it again so the user can retry. A SAML answer
 * is parked in _waitingForSamlToken until the SetupLogic token event fills _samlToken, and a later
 * Process resumes it. All renewals share one prompt, closed by TokenRenewalResult, and Dispose
 * withdraws every tracked request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.UserAction
{
    /// <summary>
    /// Turns consumables and gateway remedies into pending actions of the ActionCenter and carries out
    /// the user's answers: an OTP or password is checked with the controller (which stores the new
    /// claims token), a renewal calls back the controller logic, a notice is simply acknowledged.
    /// Consume may be called from any thread; everything else runs in Process on the logic thread.
    /// </summary>
    public class UserActionLifeCycleLogic : IRemedyConsumer
    {
        private readonly ActionCenter _actionCenter;
        private readonly IRemedyActionHandler _remedyActionHandler;
        /// <summary>
        /// Decides which password and renewal prompts are built and which credentials a renewal
        /// updates.
        /// </summary>
        private readonly IdentityProvider _identityProvider;

        /// <summary>
        /// The boundary between threads: Consume only enqueues here, and only Process drains it.
        /// </summary>
        private readonly ConcurrentQueue<object> _incoming = new ConcurrentQueue<object>();
        /// <summary>
        /// The requests this logic has put before the ActionCenter and still tracks.
        /// </summary>
        private readonly List<IUserAction> _actions = new List<IUserAction>();

        /// <summary>
        /// At most one renewal prompt exists at a time; later TokenRenewalConsumables reuse it
        /// while it is open.
        /// </summary>
        private RenewUserAction _renewal;
        /// <summary>
        /// The callback of the most recent TokenRenewalConsumable, run when the renewal is
        /// answered.
        /// </summary>
        private System.Action _onRenewed;
        /// <summary>
        /// The SAML action whose answer waits for a token from the identity provider's page.
        /// </summary>
        private IUserAction _waitingForSamlToken;
        /// <summary>
        /// This is written by the OnSamlTokenReceived handler and read in Process, so volatile
        /// makes each write visible to the reader.
        /// </summary>
        private volatile string _samlToken;

        public UserActionLifeCycleLogic(ActionCenter actionCenter, IRemedyActionHandler remedyActionHandler,
            IdentityProvider identityProvider)
        {
            _actionCenter = actionCenter;
            _remedyActionHandler = remedyActionHandler;
            _identityProvider = identityProvider;
        }

        /// <summary>
        /// The item becomes a request only at the next Process.
        /// </summary>
        public virtual void Consume(IConsumable consumable)
        {
            _incoming.Enqueue(consumable);
        }

        /// <summary>
        /// onConsumed (may be null) is called once all are queued.
        /// </summary>
        public void Consume(List<IConsumable> consumables, System.Action onConsumed)
        {
            // This goes through the virtual single-item Consume, so an override also sees each
            // item of the list.
            consumables.ForEach(Consume);
            onConsumed?.Invoke();
        }

        /// <summary>
        /// Remedies share the queue with consumables; repeats are dropped in Process, not here.
        /// </summary>
        public void Consume(Remedy remedy)
        {
            _incoming.Enqueue(remedy);
        }

        /// <summary>
        /// The controller logic's answer to a renewal: null closes the renewal prompt, an error is
        /// shown on it (the controller logic then asks for the renewal again).
        /// </summary>
        public virtual void TokenRenewalResult(ErrorMessage errorMessage)
        {
            // A result that arrives when no renewal is open, because it was dismissed or disposed,
            // is ignored.
            if (_renewal == null)
            {
                return;
            }

            if (errorMessage == null)
            {
                Remove(_renewal);
                _renewal = null;
                return;
            }
            // The prompt stays open with the error and is requested again.
            ShowError(_renewal, errorMessage);
        }

        public void Process()
        {
            // Phase one turns each queued item into a request. Example: a remedy whose
            // ActionIdentifier X matches a tracked action with Id X is skipped, so the pending
            // prompt stays as it is.
            while (_incoming.TryDequeue(out var item))
            {
                // A gateway repeats its prompt until it is answered; the pending one is kept.
                if (item is Remedy remedy && _actions.Exists(a => a.Id == remedy.ActionIdentifier))
                {
                    continue;
                }

                // CreateAction returns null only for item types it has no case for.
                var action = CreateAction(item);
                if (action == null)
                {
                    continue;
                }

                // A newer notice of a fixed id replaces the pending one.
                var older = _actions.Find(a => a.Id == action.Id && a != action);
                if (older != null)
                {
                    _actions.Remove(older);
                    // This replacement is the only caller here that passes true as the silent
                    // flag.
                    _actionCenter.RemoveRequest(older, true);
                }
                // Only the reused renewal can already be tracked here; it is not added twice but
                // is still requested again below.
                if (!_actions.Contains(action))
                {
                    _actions.Add(action);
                }
                _actionCenter.RequestNewInput(action);
            }

            // Phase two sweeps a copy, because removal and answering change _actions during the
            // loop.
            foreach (var action in new List<IUserAction>(_actions))
            {
                if (action.State == ActionState.Done || action.State == ActionState.Cancelled)
                {
                    // Dismissed by the user.
                    (action as OtpAction)?.StopTask();
                    // Unlike Remove, this only forgets the action and does not call RemoveRequest.
                    _actions.Remove(action);
                    if (action == _renewal)
                    {
                        // Clearing this lets the next TokenRenewalConsumable build a fresh prompt,
                        // and until then TokenRenewalResult does nothing.
                        _renewal = null;
                    }
                }
                else if (action.TakeSubmission())
                {
                    Log.Debug($"User answered '{action.PrintClassName()}'");
                    // An action answered in this pass is not checked for a finished OTP task until
                    // the next Process.
                    Answer(action);
                }
                else if (action is OtpAction otpAction)
                {
                    // Polls the background push or FIDO2 check that AnswerOtp started.
                    CheckOtpTask(otpAction);
                }
            }

            // Phase three resumes a parked SAML answer once a token has arrived. The field is
            // cleared before Answer runs, so each token answers the action once.
            if (_samlToken != null && _waitingForSamlToken != null)
            {
                var action = _waitingForSamlToken;
                _waitingForSamlToken = null;
                Answer(action);
            }
        }

        /// <summary>
        /// Stops waiting tasks and takes this logic's actions out of the ActionCenter.
        /// </summary>
        public void Dispose()
        {
            foreach (var action in new List<IUserAction>(_actions))
            {
                (action as OtpAction)?.StopTask();
                // Remove also calls RemoveRequest, so the ActionCenter withdraws each tracked
                // prompt.
                Remove(action);
            }
            _renewal = null;
            // The handler is subscribed only while a SAML answer waits. Detaching it a second
            // time, after it has already detached itself, does nothing.
            if (_waitingForSamlToken != null)
            {
                _actionCenter.SetupLogic.OnSamlTokenReceived -= HandleSamlToken;
            }
        }

        private IUserAction CreateAction(object item)
        {
            switch (item)
            {
                case MotdConsumable motd:
                    return new MessageOfTheDayAction(motd.Message) { ShowFullscreen = motd.FullScreen };
                case PasswordWarningConsumable warning:
                    return new PasswordExpirationAction(warning.Message, warning.Expires);
                case UnsupportedShortcutConsumable shortcut:
                    return new UnsupportedShortcutAction(shortcut.Source);
                case UpdateClientConsumable update:
                    // If UpdateResult is null, the action gets no link and all three flags are
                    // false.
                    return new NewClientUpdateAction
                    {
                        UpdateLink = update.UpdateResult?.UpdateLink,
                        RedHatSeven = update.UpdateResult?.RedHatSeven ?? false,
                        IsDownloading = update.UpdateResult?.IsDownloading ?? false,
                        IsInformed = update.UpdateResult?.IsInformed ?? false
                    };
                case TokenRenewalConsumable renewal:
                    // Each renewal request replaces the callback, but the prompt is created only
                    // when none is open.
                    _onRenewed = renewal.OnRenewed;
                    return _renewal ??= CreateRenewal();
                case RemedyDisplayMessage display:
                    return new DisplayMessageAction(display.ActionIdentifier, display.Message);
                case RemedyReason reason:
                    // Only ClaimSuffix and DisplayName are kept; Answer later rebuilds
                    // RemedyProperties with Guid.Empty as the provider id.
                    return new ReasonAction(reason.ActionIdentifier, reason.RemedyProperties.ClaimSuffix, reason.Message,
                        reason.RemedyProperties.DisplayName);
                case RemedyEnterPassword enterPassword:
                    return CreateEnterPasswordAction(enterPassword);
                case RemedyOtp otp:
                    return CreateOtpAction(otp);
            }

            Log.Warn($"No user action for '{item.PrintClassName()}'");
            return null;
        }

        private RenewUserAction CreateRenewal()
        {
            // Any provider that is neither a credential provider nor a SAML provider gets a
            // certificate renewal prompt.
            switch (_identityProvider)
            {
                case CredentialProvider _:
                    return new RenewCredentialsAction(_identityProvider.Name);
                case SamlProvider _:
                    return new RenewSamlTokenAction(_identityProvider.Name);
                default:
                    return new RenewCertificateAction(_identityProvider.Name);
            }
        }

        /// <summary>
        /// The password is asked again in the form of the provider the user signed in with.
        /// </summary>
        private IUserAction CreateEnterPasswordAction(RemedyEnterPassword remedy)
        {
            // The certificate prompt gets a factory instead of signed data, so signing happens
            // only when the user answers.
            switch (_identityProvider)
            {
                case SamlProvider saml:
                    return new EnterPasswordSamlAction(remedy.ActionIdentifier, saml.Name, remedy.Message, remedy.RemedyProperties);
                case ClientCertificateProvider certificate:
                    return new EnterPasswordCertificateAction(remedy.ActionIdentifier, remedy.Message, remedy.RemedyProperties,
                        () => SignedData.Create(certificate.Certificate));
                default:
                    return new EnterPasswordCredentialsAction(remedy.ActionIdentifier, remedy.Message, remedy.RemedyProperties);
            }
        }

        /// <summary>
        /// Asks the controller which second factor the provider uses, and shows it with the action.
        /// </summary>
        private OtpAction CreateOtpAction(RemedyOtp remedy)
        {
            var action = new OtpAction(remedy.ActionIdentifier, remedy.Message, remedy.RemedyProperties);
            // On failure the action is still returned and shown, carrying a connection error
            // instead of seed details.
            if (!_remedyActionHandler.InitializeOtpSeed(_identityProvider, remedy.RemedyProperties.ProviderId, out var seed))
            {
                action.ErrorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
                return action;
            }

            ApplySeed(action, seed);
            return action;
        }

        /// <summary>
        /// Resets every seed field except Message. Example: for a RadiusChallenge, Secret, Barcode
        /// and OtpUrl become null, Push and FIDO2 become false, Timeout becomes 0, RadiusState
        /// takes the challenge's State, and Message changes only if the challenge has one.
        /// </summary>
        private static void ApplySeed(OtpAction action, IOtpSeed seed)
        {
            var enrolment = seed as OtpSeedWithTimeout;
            action.Secret = enrolment?.Secret;
            action.Barcode = enrolment?.Barcode;
            action.OtpUrl = enrolment?.OtpAuthUrl;
            action.Push = seed is PushOtp;
            action.SendPassword = (seed as PushOtp)?.SendPassword ?? false;
            action.FIDO2 = seed is FIDO2Otp;
            action.FIDO2PinRequired = (seed as FIDO2Otp)?.PinRequired ?? false;
            action.Timeout = enrolment?.Timeout ?? 0;
            action.RadiusState = (seed as RadiusChallenge)?.State;
            if (seed is RadiusChallenge challenge && !string.IsNullOrEmpty(challenge.Message))
            {
                action.Message = challenge.Message;
            }
        }

        private void Answer(IUserAction action)
        {
            // A SAML prompt needs a fresh token first. On false the answer is parked, and Process
            // answers again once the token arrives.
            if ((action is EnterPasswordSamlAction || action is RenewSamlTokenAction) && !TakeSamlToken(action))
            {
                return;
            }

            switch (action)
            {
                case OtpAction otp:
                    AnswerOtp(otp);
                    break;
                case EnterPasswordCredentialsAction enterPassword:
                    CheckPassword(enterPassword, new EnterPasswordInfo
                    {
                        RemedyProperties = enterPassword.RemedyProperties,
                        Password = enterPassword.Password
                    });
                    break;
                case EnterPasswordSamlAction saml:
                    CheckPassword(saml, new EnterPasswordInfo
                    {
                        RemedyProperties = saml.RemedyProperties,
                        SamlToken = (_identityProvider as SamlProvider)?.SamlToken
                    });
                    break;
                case EnterPasswordCertificateAction certificate:
                    CheckPassword(certificate, new EnterPasswordInfo
                    {
                        RemedyProperties = certificate.RemedyProperties,
                        SignedData = certificate.CreateSignedDataFunction()
                    });
                    break;
                case ReasonAction reason:
                    CheckPassword(reason, new EnterPasswordInfo
                    {
                        RemedyProperties = new RemedyProperties(reason.ClaimsSuffix, Guid.Empty, reason.Source),
                        Reason = reason.Reason
                    });
                    break;
                case RenewUserAction renewal:
                    // A credential renewal stores the new password with the previous username, or
                    // with null when no credentials were saved.
                    if (renewal is RenewCredentialsAction credentials && _identityProvider is CredentialProvider provider)
                    {
                        provider.Credentials = new Credentials(provider.Credentials?.Username, credentials.Password);
                    }
                    // A certificate provider re-signs on every renewal, whatever type the renewal
                    // action is.
                    if (_identityProvider is ClientCertificateProvider certificateProvider)
                    {
                        certificateProvider.SignedData = SignedData.Create(certificateProvider.Certificate);
                    }
                    // The prompt stays (processing) until the controller logic reports the result.
                    _onRenewed?.Invoke();
                    break;
                case NewClientUpdateAction update:
                    update.IsInformed = true;
                    Remove(update);
                    break;
                default:
                    // A notice: the answer only acknowledges it.
                    Remove(action);
                    break;
            }
        }

        /// <summary>
        /// A SAML answer needs a new token from the identity provider's page: without one the page is
        /// opened, and the action is answered again once the page has handed the token back.
        /// </summary>
        private bool TakeSamlToken(IUserAction action)
        {
            // Reads the volatile field once, so the check and the use see the same token.
            var token = _samlToken;
            if (token == null)
            {
                _waitingForSamlToken = action;
                // The handler is subscribed only while waiting; HandleSamlToken detaches itself on
                // the first token.
                _actionCenter.SetupLogic.OnSamlTokenReceived += HandleSamlToken;
                _actionCenter.Launch(_identityProvider.SeeOtherLocation, _identityProvider.Name);
                return false;
            }

            // Each token answers one action. The cast holds because SAML actions are built only
            // when the provider is a SamlProvider.
            _samlToken = null;
            ((SamlProvider) _identityProvider).SamlToken = token;
            return true;
        }

        private void HandleSamlToken(string samlToken)
        {
            _actionCenter.SetupLogic.OnSamlTokenReceived -= HandleSamlToken;
            _samlToken = samlToken;
        }

        /// <summary>
        /// Shared by every password-like answer: success withdraws the prompt, and failure shows
        /// the controller's error on it for another try.
        /// </summary>
        private void CheckPassword(IUserAction action, EnterPasswordInfo info)
        {
            if (_remedyActionHandler.ValidateEnterPassword(info, out var errorMessage))
            {
                Remove(action);
                return;
            }
            ShowError(action, errorMessage);
        }

        private void AnswerOtp(OtpAction action)
        {
            // Clears the errors of the previous attempt before the new check.
            action.RemoveErrorMessages();
            var info = new OtpRequestInformation
            {
                RemedyProperties = action.RemedyProperties,
                Otp = action.Otp,
                Fido2Pin = action.Fido2Pin,
                State = action.RadiusState,
                Push = action.Push,
                FIDO2 = action.FIDO2,
                SendPassword = action.SendPassword
            };

            // Push and FIDO2 wait for the user on another device, so they wait in the background.
            if (action.FIDO2)
            {
                // Only the task is stored here; CheckOtpTask polls it on later Process calls.
                action.FIDO2Task = new FIDO2OtpTask(_remedyActionHandler, _identityProvider, info);
                return;
            }
            if (action.Push)
            {
                action.PushTask = new PushOtpTask(_remedyActionHandler, _identityProvider, info);
                return;
            }

            // A code answer is checked synchronously inside OtpDone.
            var canceled = false;
            OtpDone(action, () => _remedyActionHandler.ValidateOtp(_identityProvider, info, ref canceled));
        }

        private void CheckOtpTask(OtpAction action)
        {
            // The FIDO2 task is looked at first, and nothing happens until the task reports
            // Completed.
            var task = (PushOtpTask)action.FIDO2Task ?? action.PushTask;
            if (task == null || !task.Completed)
            {
                return;
            }
            // Both slots are cleared once the task completes, so a finished task is handled only
            // once.
            action.PushTask = null;
            action.FIDO2Task = null;
            // A canceled task leaves the prompt open with no error.
            if (!task.Canceled)
            {
                OtpDone(action, () =>
                {
                    if (task.Error != null)
                    {
                        // Rethrowing the task's error inside OtpDone reuses its error handling.
                        // With no error, the answer counts as valid and the prompt is removed.
                        throw task.Error;
                    }
                });
            }
        }

        /// <summary>
        /// Exceptions other than the two caught here propagate out of Process.
        /// </summary>
        private void OtpDone(OtpAction action, System.Action validation)
        {
            try
            {
                validation();
                Remove(action);
            }
            catch (RadiusReinitializeException e)
            {
                // The RADIUS exchange has to start over with a new challenge.
                if (_remedyActionHandler.InitializeOtpSeed(_identityProvider, action.RemedyProperties.ProviderId, out var seed))
                {
                    ApplySeed(action, seed);
                }
                // Example: a null Reason shows the InvalidOtp message instead.
                ShowError(action, new ErrorMessage(e.Reason ?? DisplayMessages.InvalidOtp));
            }
            catch (ErrorMessageException e)
            {
                // The extra message is replaced on every such failure, and cleared when the
                // exception carries none.
                action.ExtraErrorMessage = e.ExtraMessage == null ? null : new ErrorMessage(e.ExtraMessage);
                ShowError(action, new ErrorMessage(e.Message));
            }
        }

        private void ShowError(IUserAction action, ErrorMessage errorMessage)
        {
            // Clears Processing and requests the action again, so the ActionCenter picks up the
            // new error.
            action.ErrorMessage = errorMessage;
            action.Processing = false;
            _actionCenter.RequestNewInput(action);
        }

        private void Remove(IUserAction action)
        {
            // Not silent; for an action that is not tracked, only the ActionCenter call has an
            // effect.
            _actions.Remove(action);
            _actionCenter.RemoveRequest(action);
        }
    }
}
