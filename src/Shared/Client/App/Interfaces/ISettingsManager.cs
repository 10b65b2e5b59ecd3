using Shared.Client.Logic;

namespace Shared.Client.App.Interfaces
{
    /// <summary>
    /// The client's persisted settings.
    /// </summary>
    public interface ISettingsManager
    {
        TimeoutSettings TimeoutSettings { get; }

        bool AutoStart { get; set; }

        bool AutoSaml { get; set; }

        /// <summary>
        /// Back to the defaults, deleting the stored settings.
        /// </summary>
        void Wipe();
    }
}
