namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// A profile URL, to add as a profile or only to check.
    /// </summary>
    public class UrlContract
    {
        public string Url { get; set; }
    }
}
