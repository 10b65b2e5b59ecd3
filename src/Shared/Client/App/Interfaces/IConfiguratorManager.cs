using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces
{
    /// <summary>
    /// Stored configuration for logins made without a UI (service and PLAP): saved credentials and
    /// the preferred certificate.
    /// </summary>
    public interface IConfiguratorManager
    {
        string PreferredAuthenticationCertificateName { get; }
        Credentials GetCredentials();
    }
}
