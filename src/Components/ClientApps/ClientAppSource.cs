using System.Collections.Generic;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps
{
    /// <summary>
    /// The app list one gateway published last. Set from the control channel's thread, read by
    /// ClientAppLogic each tick; setting replaces the whole list.
    /// </summary>
    public class ClientAppSource
    {
        private volatile List<ClientApp> _clientApps = new List<ClientApp>();

        public List<ClientApp> ClientApps
        {
            get => _clientApps;
            set => _clientApps = value ?? new List<ClientApp>();
        }
    }
}
