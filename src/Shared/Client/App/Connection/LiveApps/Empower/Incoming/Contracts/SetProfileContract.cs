namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// Names the profile to select or to remove.
    /// </summary>
    public class SetProfileContract
    {
        public string Profile { get; set; }
    }
}
