namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// The password the user entered again.
    /// </summary>
    public class RespondCredentialsContract : RespondGenericContract
    {
        public string Password { get; set; }
    }
}
