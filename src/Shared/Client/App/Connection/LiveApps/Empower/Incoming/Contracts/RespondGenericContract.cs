namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// A reply to the prompt with this id.
    /// </summary>
    public class RespondGenericContract
    {
        public string Id { get; set; }
    }
}
