/*
 * Declares the three calls that carry answered remedies to the controller: starting a
 * second-factor exchange, checking an OTP, and checking a password-like answer.
 */
using System;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.UserAction.Interfaces
{
    /// <summary>
    /// Carries a remedy's answer to the controller (implemented by ControllerApi).
    /// </summary>
    public interface IRemedyActionHandler
    {
        /// <summary>
        /// A false result makes the lifecycle logic show a controller connection error on the
        /// prompt.
        /// </summary>
        bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed);

        /// <summary>
        /// Failures reach the caller as exceptions, which OtpDone catches.
        /// </summary>
        void ValidateOtp(IdentityProvider identityProvider, OtpRequestInformation info, ref bool canceled);

        bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage);
    }
}
