namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// The code or FIDO2 PIN the user entered.
    /// </summary>
    public class RespondMfaContract : RespondGenericContract
    {
        public string Pin { get; set; }
    }
}
