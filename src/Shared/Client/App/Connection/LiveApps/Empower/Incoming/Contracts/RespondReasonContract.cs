namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// The reason the user gave.
    /// </summary>
    public class RespondReasonContract : RespondGenericContract
    {
        public string Reason { get; set; }
    }
}
