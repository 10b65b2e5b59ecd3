using System.Collections.Generic;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    /// <summary>
    /// The apps of one app-update call, keyed by app id.
    /// </summary>
    public class AppsContract
    {
        public Dictionary<string, AppContract> Apps { get; set; }
    }
}
