using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// The controller's CA (pinned) and the client's VPN certificate.
    /// </summary>
    public interface ICertificateProvider
    {
        /// <summary>
        /// PEM of the controller CA in use.
        /// </summary>
        string CaCertificate { get; set; }

        CertificationForceUpdate CertificationForceUpdate { get; set; }

        /// <summary>
        /// The VPN (client) certificate with its private key; null when there is none.
        /// </summary>
        X509Certificate2 VpnCertificate { get; }

        /// <summary>
        /// Makes a key pair, has the controller sign it and stores the result under certificateStorageName.
        /// </summary>
        bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ClaimsToken claimsToken, ISecureStorage storage,
            string certificateStorageName);

        /// <summary>
        /// Loads the stored CA of the controller and returns null; without one, downloads it and returns its PEM.
        /// </summary>
        string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage);

        void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ClaimsToken claimsToken);

        void CleanLoginTokens();

        void RemoveClientCertificate(ControllerUrl controllerUrl);
    }
}
