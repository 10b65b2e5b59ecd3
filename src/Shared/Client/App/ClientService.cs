/*
 * Builds the whole client from one data folder. It creates the folder and loads settings and
 * file-backed secure storage from it. It then builds the token, certificate, claims, controller
 * and VPN device services and hands them, through factories, to one BusinessLogic. Many parts
 * share single instances: one ActionCenter, TokenProvider, CertificateProvider and ProxyVpnDevice
 * are passed to several factories, so all of them see the same tokens, certificates and device.
 * Run is called after construction.
 */
using System.IO;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Profile;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Client.Types;
using Shared.Proxy;

namespace Shared.Client.App
{
    /// <summary>
    /// The client service as one whole: every part made and joined, with its data in one folder.
    /// </summary>
    public class ClientService
    {
        /// <summary>
        /// Handed to the ControllerApi below as its connection timeout value.
        /// </summary>
        private const int ControllerConnectionTimeout = 10;

        /// <summary>
        /// URLs go to the desktop's opener unless another shortcut handler is given.
        /// </summary>
        public ClientService(string dataFolder, int? uiPort = null, IShortcutHandler shortcutHandler = null)
        {
            // The folder must exist before the settings and the secure storage read from it or
            // write into it; CreateDirectory does nothing when the folder is already there.
            Directory.CreateDirectory(dataFolder);
            // The settings are read first because the DeviceId, the timeout settings and the UI
            // port come from them; on a first start this also writes a new DeviceId.
            var settingsManager = new SettingsManager(dataFolder);
            var secureStorage = new FileSecureStorage(dataFolder);
            // This single ActionCenter serves login, user actions and client apps, and the Empower
            // layer wraps it for the UI connections.
            ActionCenter = new ActionCenter(shortcutHandler ?? new DesktopShortcutHandler(), ClientType.Desktop);
            var empowerActionCenter = EmpowerActionCenter = new EmpowerActionCenter(ActionCenter);
            var tokenProvider = TokenProvider = new TokenProvider();
            var certificateProvider = new CertificateProvider(secureStorage);
            var untrustedClaimsHandler = new UntrustedClaimsHandler();
            var deviceInfo = new DeviceInfo(settingsManager.DeviceId);
            var controllerApi = new ControllerApi(secureStorage, certificateProvider, tokenProvider, untrustedClaimsHandler,
                deviceInfo, ControllerConnectionTimeout);
            var controllerLoginApi = new ControllerLoginApi(controllerApi, certificateProvider, secureStorage, tokenProvider, deviceInfo);
            // The one device backs both the VPN driver and the sites' text-message channels.
            var device = new ProxyVpnDevice();

            // The idle logic reads the last user activity through a lambda, so it sees every later
            // UI interaction rather than the value at construction.
            BusinessLogic = new BusinessLogic(
                new LoginLogicFactory(controllerLoginApi, ActionCenter, ActionCenter, secureStorage, secureStorage),
                new VpnDriverLogicFactory(device, certificateProvider),
                new UserActionLogicFactory(ActionCenter, controllerApi),
                new ControllerLogicFactory(true, controllerApi, tokenProvider, certificateProvider),
                new SitesLogicFactory(new VpnTextMessageCommunicationFactory(device), settingsManager.TimeoutSettings,
                    tokenProvider, untrustedClaimsHandler, certificateProvider),
                new SiteStatusProviderFactory(tokenProvider, controllerApi),
                new ClientIdleLogicFactory(controllerApi, () => empowerActionCenter.LastUserActivity),
                new ClientAppsFactory(ActionCenter),
                new SetupLogic(dataFolder),
                new AppConfiguration(settingsManager, secureStorage, new PlatformTools(), new SystemInformationProvider()),
                new VersionUpdateLogic(),
                tokenProvider,
                ActionCenter,
                certificateProvider);
            // A uiPort passed in wins over the stored one, which is 8337 when the settings file
            // has none.
            UiConnection = new UiConnectionListener(empowerActionCenter, uiPort ?? settingsManager.UiPort);
        }

        public ActionCenter ActionCenter { get; }

        public EmpowerActionCenter EmpowerActionCenter { get; }

        public TokenProvider TokenProvider { get; }

        public BusinessLogic BusinessLogic { get; }

        public UiConnectionListener UiConnection { get; }

        /// <summary>
        /// Serves the UI and runs the logic loop until the UI quits; then signs out.
        /// </summary>
        public void Run()
        {
            // The listener starts before the logic so UIs can attach while it runs; once
            // BusinessLogic.Start returns, the logic is disposed before the listener.
            UiConnection.Start();
            BusinessLogic.Start();
            BusinessLogic.Dispose();
            UiConnection.Dispose();
        }
    }
}
