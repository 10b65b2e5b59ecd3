namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// The code or FIDO2 PIN entered for the on-boarding second factor.
    /// </summary>
    public class LoginMfaCodeContract
    {
        public string Pin { get; set; }
    }
}
