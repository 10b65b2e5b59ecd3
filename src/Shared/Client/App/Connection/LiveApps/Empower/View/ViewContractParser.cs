using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.App.Connection.LiveApps.Empower.View.Data;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.View
{
    /// <summary>
    /// Builds the data for the current screen. The three views are created once and share the same
    /// action center.
    /// </summary>
    public class ViewContractParser
    {
        private readonly SetupView _setupView;
        private readonly LoginView _loginView;
        private readonly ConnectedView _connectedView;

        public ViewContractParser(EmpowerActionCenter empowerActionCenter)
        {
            _setupView = new SetupView(empowerActionCenter);
            _loginView = new LoginView(empowerActionCenter);
            _connectedView = new ConnectedView(empowerActionCenter);
        }
        
        public object GetViewData(IViewAction viewAction, ModelData model)
        {
            switch (model.View)
            {
                // The connection screens share one view, which reads the model; Disconnecting keeps
                // it until the sign-out is done.
                case ModelViewType.Connecting:
                case ModelViewType.Disconnecting:
                case ModelViewType.Connected:
                case ModelViewType.NoneConnected:
                case ModelViewType.PartiallyConnected:
                    return _connectedView.GetContract(model);
                
                case ModelViewType.Login:
                    return _loginView.GetContract(viewAction);
                
                // Setup and any other view not listed above get the setup contract.
                default:
                    return _setupView.GetContract();
            }
        }
    }
}
