/*
 * Creates a SiteStatusProvider over the shared token provider and controller API. Each provider
 * subscribes to their events when built, so each one created here needs its own Dispose.
 */
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.Sites
{
    public class SiteStatusProviderFactory
    {
        private readonly ITokenProvider _tokenProvider;
        private readonly ControllerApi _controllerApi;

        public SiteStatusProviderFactory(ITokenProvider tokenProvider, ControllerApi controllerApi)
        {
            _tokenProvider = tokenProvider;
            _controllerApi = controllerApi;
        }

        public SiteStatusProvider Create(LoginData loginData)
        {
            return new SiteStatusProvider(_tokenProvider, _controllerApi);
        }
    }
}
