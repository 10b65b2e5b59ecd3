using System;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming
{
    /// <summary>
    /// Runs the requests of one UI connection and keeps the prompt that connection shows.
    /// </summary>
    public class EmpowerIncomingContractLogic
    {
        public EmpowerActionCenter ActionCenter { get; }

        /// <summary>
        /// The prompt this connection activated, or null.
        /// </summary>
        public IViewAction ViewAction { get; set; }

        public EmpowerIncomingContractLogic(EmpowerActionCenter actionCenter)
        {
            ActionCenter = actionCenter;
        }

        /// <summary>
        /// A request that fails returns its error as the result rather than a JSON-RPC error.
        /// </summary>
        public object ContractResponse<TContract>(EmpowerContractLogic<TContract> contractLogic)
        {
            ActionCenter.LastUserActivity = Time.GetTimeInSecondsSinceStart();
            try
            {
                return contractLogic.Process(this);
            }
            catch (Exception e)
            {
                Log.Warn($"Request '{contractLogic.PrintClassName()}' failed: {e.Message}");
                return new ErrorMessage(e.Message);
            }
        }

        /// <summary>
        /// Logout removes the stored credentials; quit keeps them for the next start and stops the service.
        /// </summary>
        public void Logout(bool quit)
        {
            ActionCenter.ActionCenter.Logout(null, !quit);
            if (quit)
            {
                ActionCenter.ActionCenter.Shutdown();
            }
        }

        /// <summary>
        /// Ends the session and keeps the stored credentials and remember-me.
        /// </summary>
        public void Disconnect()
        {
            ActionCenter.ActionCenter.Logout(null, false);
        }
    }
}
