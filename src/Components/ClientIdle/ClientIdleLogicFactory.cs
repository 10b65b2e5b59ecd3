using System;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller;

namespace Shared.Client.Logic.Components.ClientIdle
{
    /// <summary>
    /// Builds the idle logic with the inactivity limit the controller gave at sign-in.
    /// </summary>
    public class ClientIdleLogicFactory
    {
        private readonly ControllerApi _controllerApi;
        private readonly Func<Time> _lastUserActivity;

        public ClientIdleLogicFactory(ControllerApi controllerApi, Func<Time> lastUserActivity)
        {
            _controllerApi = controllerApi;
            _lastUserActivity = lastUserActivity;
        }

        public IClientIdleLogic Create()
        {
            return new ClientIdleLogic(new TimePassed(_controllerApi.InactivityTimeoutMinutes * 60), _lastUserActivity);
        }
    }
}
