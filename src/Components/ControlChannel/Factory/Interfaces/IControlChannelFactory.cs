using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces
{
    public interface IControlChannelFactory
    {
        /// <summary>
        /// Opens the channel to the gateway; IOException when it cannot be reached.
        /// </summary>
        IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic);

        /// <summary>
        /// Closes what the last CreateControlChannelClient opened; safe to call again.
        /// </summary>
        void CleanUp();
    }
}
