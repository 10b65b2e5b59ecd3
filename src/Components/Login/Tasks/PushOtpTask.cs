using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Tasks
{
    /// <summary>
    /// Waits in the background for the controller to answer a push approval, which can take minutes.
    /// Canceled may be set from any thread: a token that arrives after it is dropped.
    /// </summary>
    public class PushOtpTask
    {
        private bool _canceled;
        private volatile bool _completed;

        private readonly IRemedyActionHandler _remedyActionHandler;
        private readonly IdentityProvider _identityProvider;
        private readonly OtpRequestInformation _info;

        public PushOtpTask(IRemedyActionHandler remedyActionHandler, IdentityProvider identityProvider,
            OtpRequestInformation info)
        {
            _remedyActionHandler = remedyActionHandler;
            _identityProvider = identityProvider;
            _info = info;
            Task.Run(Run);
        }

        public bool Canceled
        {
            get => Volatile.Read(ref _canceled);
            set => Volatile.Write(ref _canceled, value);
        }

        /// <summary>
        /// True once the controller answered; Error is then null on success.
        /// </summary>
        public bool Completed => _completed;

        public Exception Error { get; private set; }

        private void Run()
        {
            try
            {
                _remedyActionHandler.ValidateOtp(_identityProvider, _info, ref _canceled);
            }
            catch (Exception e)
            {
                Log.Info($"Waiting for the additional authentication ended with '{e.Message}'");
                Error = e;
            }
            _completed = true;
        }
    }
}
