using Shared.Base.Types;

namespace Shared.Client.Logic.Components.ClientIdle
{
    public delegate void ClientIdleTriggerDelegate();

    /// <summary>
    /// Raises OnTrigger once the user has been inactive past the controller's limit.
    /// </summary>
    public interface IClientIdleLogic
    {
        event ClientIdleTriggerDelegate OnTrigger;

        void Process(Time currentTime);
    }
}
