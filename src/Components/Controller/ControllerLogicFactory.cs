/*
 * Holds the settings and providers that stay the same across sign-ins, so each session's
 * ControllerLogic comes from one Create call that adds the per-login parts: the controller URL,
 * the identity provider and the user-action lifecycle.
 */
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Builds the signed-in session's ControllerLogic on the ControllerApi the sign-in used, so its fetcher is reused.
    /// </summary>
    public class ControllerLogicFactory
    {
        private readonly bool _isService;
        private readonly ControllerApi _controllerApi;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;

        public ControllerLogicFactory(bool isService, ControllerApi controllerApi, ITokenProvider tokenProvider,
            ICertificateProvider certificateProvider)
        {
            _isService = isService;
            _controllerApi = controllerApi;
            _tokenProvider = tokenProvider;
            _certificateProvider = certificateProvider;
        }

        public ControllerLogic Create(LoginData loginData, UserActionLifeCycleLogic userActionLifeCycleLogic)
        {
            // ControllerUrl and IdentityProvider are read from loginData at the moment of the
            // call, so Create must come after the sign-in has filled them in. A null loginData
            // throws NullReferenceException.
            return new ControllerLogic(_isService, loginData.ControllerUrl, loginData.IdentityProvider, _controllerApi,
                userActionLifeCycleLogic, _tokenProvider, _certificateProvider);
        }
    }
}
