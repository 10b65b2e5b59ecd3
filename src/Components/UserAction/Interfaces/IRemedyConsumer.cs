using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.UserAction.Interfaces
{
    /// <summary>
    /// Turns a gateway prompt into a pending UI action.
    /// </summary>
    public interface IRemedyConsumer
    {
        void Consume(Remedy remedy);
    }
}
