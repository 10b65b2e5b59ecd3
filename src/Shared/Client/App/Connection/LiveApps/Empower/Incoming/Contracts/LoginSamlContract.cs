namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// Starts the SAML sign-in; it carries nothing.
    /// </summary>
    public class LoginSamlContract
    {
    }
}
