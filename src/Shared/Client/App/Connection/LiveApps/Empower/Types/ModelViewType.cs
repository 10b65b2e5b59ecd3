namespace Shared.Client.App.Connection.LiveApps.Empower.Types
{
    /// <summary>
    /// The screen the UI shows.
    /// </summary>
    public enum ModelViewType
    {
        Setup,
        Login,
        Connecting,
        Connected,
        PartiallyConnected,
        NoneConnected,
        Disconnecting
    }
}
