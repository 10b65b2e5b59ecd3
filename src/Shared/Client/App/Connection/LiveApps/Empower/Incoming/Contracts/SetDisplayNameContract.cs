namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// The display name the UI sets for the selected profile.
    /// </summary>
    public class SetDisplayNameContract
    {
        public string Name { get; set; }
    }
}
