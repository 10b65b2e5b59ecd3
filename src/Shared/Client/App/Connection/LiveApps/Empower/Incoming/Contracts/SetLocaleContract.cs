namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// The locale the messages are shown in.
    /// </summary>
    public class SetLocaleContract
    {
        public string Locale { get; set; }
    }
}
