/*
 * Bundles four platform services (settings, secure storage, platform tools and system information)
 * into one read-only object that BusinessLogic receives. Each service is set once in the
 * constructor, so every consumer shares the same instances.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.App.Configuration
{
    /// <summary>
    /// The platform services the business logic is built with.
    /// </summary>
    public class AppConfiguration
    {
        public AppConfiguration(ISettingsManager settingsManager, ISecureStorage secureStorage,
            IPlatformTools platformTools, ISystemInformationProvider systemInformationProvider)
        {
            SettingsManager = settingsManager;
            SecureStorage = secureStorage;
            PlatformTools = platformTools;
            SystemInformationProvider = systemInformationProvider;
        }

        public ISettingsManager SettingsManager { get; }

        public ISecureStorage SecureStorage { get; }

        public IPlatformTools PlatformTools { get; }

        public ISystemInformationProvider SystemInformationProvider { get; }
    }
}
