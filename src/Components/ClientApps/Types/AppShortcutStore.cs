using System.Collections.Generic;

namespace Shared.Client.Logic.Components.ClientApps.Types
{
    /// <summary>
    /// The app shortcuts shown in the UI, filled by the client-apps logic.
    /// </summary>
    public class AppShortcutStore
    {
        public List<ClientApp> Apps { get; } = new List<ClientApp>();

        public void Clear()
        {
            Apps.Clear();
        }
    }
}
