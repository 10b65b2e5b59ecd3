namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// Names the prompt the UI shows or stops showing.
    /// </summary>
    public class UserActionContract : RespondGenericContract
    {
    }
}
