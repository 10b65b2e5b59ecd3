using Shared.Client.Logic.Profile;
using Shared.Client.Types;

namespace Shared.Client.App
{
    /// <summary>
    /// The settings the UI shows and changes, with the setup holding the profiles.
    /// </summary>
    public class AppSettings
    {
        public AppSettings(Setup setup)
        {
            Setup = setup;
        }

        public Setup Setup { get; }
        public bool AutoStart { get; set; }
        public bool AutoSaml { get; set; }
        public ClientType ClientType { get; set; }
    }
}
