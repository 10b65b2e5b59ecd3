namespace Shared.Client.App.Connection.LiveApps.Empower.View
{
    /// <summary>
    /// The setup screen: the profiles and the settings.
    /// </summary>
    public class SetupView
    {
        private readonly EmpowerActionCenter _empowerActionCenter;

        public SetupView(EmpowerActionCenter empowerActionCenter)
        {
            _empowerActionCenter = empowerActionCenter;
        }

        public object GetContract()
        {
            return new { settings = _empowerActionCenter.ActionCenter.AppSettings };
        }
    }
}
