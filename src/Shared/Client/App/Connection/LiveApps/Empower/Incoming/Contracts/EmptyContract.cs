namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// A request that carries nothing.
    /// </summary>
    public class EmptyContract
    {
    }
}
