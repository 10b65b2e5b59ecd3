/*
 * Maps a connection status to the screen the view model should show. Only Idle looks at setup
 * state, and any status without its own case falls back to Login.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.Logic.Profile;

namespace Shared.Client.App.Connection.LiveApps.Empower.View
{
    public static class ConnectionStatusToViewParser
    {
        public static ModelViewType Parse(ConnectionStatus connectionStatus, Setup setup, IViewAction viewAction)
        {
            switch (connectionStatus)
            {
                // Example: Idle with setup.Created false gives Setup; once Created is true, the
                // same status gives Login.
                case ConnectionStatus.Idle:
                    return !setup.Created
                        ? ModelViewType.Setup
                        : ModelViewType.Login;
                
                // These statuses each map one to one onto the view value of the same name.
                case ConnectionStatus.Connecting:
                    return ModelViewType.Connecting;
                
                case ConnectionStatus.Connected:
                    return ModelViewType.Connected;
                
                case ConnectionStatus.PartiallyConnected:
                    return ModelViewType.PartiallyConnected;
                
                case ConnectionStatus.NoneConnected:
                    return ModelViewType.NoneConnected;
                
                case ConnectionStatus.Disconnecting:
                    return ModelViewType.Disconnecting;
                
                // Catches any status value not listed above.
                default:
                    return ModelViewType.Login;
            }
        }
    }
}
