/*
 * Keeps the services every login shares and builds a fresh LoginLogic for each login. Each new
 * LoginLogic combines the per-login inputs (login data, auto-login flag, isPlap flag) with the
 * controller login API, action center, app launcher, secure storage and configurator manager given
 * once at construction.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Components.Login
{
    public class LoginLogicFactory
    {
        private readonly ControllerLoginApi _controllerLoginApi;
        private readonly IActionCenterProvider _actionCenter;
        private readonly IAppLauncher _appLauncher;
        private readonly ISecureStorage _secureStorage;
        private readonly IConfiguratorManager _configuratorManager;

        public LoginLogicFactory(ControllerLoginApi controllerLoginApi, IActionCenterProvider actionCenter,
            IAppLauncher appLauncher, ISecureStorage secureStorage, IConfiguratorManager configuratorManager)
        {
            _controllerLoginApi = controllerLoginApi;
            _actionCenter = actionCenter;
            _appLauncher = appLauncher;
            _secureStorage = secureStorage;
            _configuratorManager = configuratorManager;
        }

        /// <summary>
        /// Each call returns a new LoginLogic, and all of them share the same service instances
        /// this factory holds.
        /// </summary>
        public LoginLogic Create(LoginData loginData, bool shouldAutoLogin, bool isPlap)
        {
            return new LoginLogic(loginData, shouldAutoLogin, isPlap, _controllerLoginApi, _actionCenter, _appLauncher,
                _secureStorage, _configuratorManager);
        }
    }
}
