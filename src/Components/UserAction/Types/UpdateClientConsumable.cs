using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.UserAction.Types
{
    /// <summary>
    /// A client update to tell the user about.
    /// </summary>
    public class UpdateClientConsumable : IConsumable
    {
        public UpdateClientConsumable(UpdateClientResult updateResult)
        {
            UpdateResult = updateResult;
        }

        public UpdateClientResult UpdateResult { get; }
    }
}
