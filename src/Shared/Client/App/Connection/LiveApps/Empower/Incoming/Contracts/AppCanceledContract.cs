namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// The user cancelled starting an app; it carries nothing.
    /// </summary>
    public class AppCanceledContract
    {
    }
}
