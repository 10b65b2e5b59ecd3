namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// Whether SAML sign-in starts without asking.
    /// </summary>
    public class SetAutoSamlContract
    {
        public bool AutoSaml { get; set; }
    }
}
