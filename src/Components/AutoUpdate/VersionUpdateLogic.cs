using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    /// <summary>
    /// Reports the update link the controller gives; the user downloads the update from there.
    /// </summary>
    public class VersionUpdateLogic : IVersionUpdateLogic
    {
        public event UpdateStateChangedDelegate UpdateStateChanged;

        public void TriggerVersionUpdate(string clientUpdateUrl)
        {
            Log.Info($"Client update available at '{clientUpdateUrl}'.");
            UpdateStateChanged?.Invoke(new UpdateClientResult { UpdateLink = clientUpdateUrl });
        }
    }
}
