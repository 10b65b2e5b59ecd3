namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// The thumbprint of the certificate chosen for the sign-in.
    /// </summary>
    public class LoginCertificateContract
    {
        public string Thumbprint { get; set; }
    }
}
