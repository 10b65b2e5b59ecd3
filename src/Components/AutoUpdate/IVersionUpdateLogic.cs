using Shared.Client.Logic.Components.AutoUpdate.Types;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    public delegate void UpdateStateChangedDelegate(UpdateClientResult updateResult);

    /// <summary>
    /// Tells the user about a client update the controller offers.
    /// </summary>
    public interface IVersionUpdateLogic
    {
        event UpdateStateChangedDelegate UpdateStateChanged;

        void TriggerVersionUpdate(string clientUpdateUrl);
    }
}
