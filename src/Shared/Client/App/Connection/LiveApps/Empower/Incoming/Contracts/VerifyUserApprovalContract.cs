namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// Asks for the current state again; it carries nothing.
    /// </summary>
    public class VerifyUserApprovalContract
    {
    }
}
