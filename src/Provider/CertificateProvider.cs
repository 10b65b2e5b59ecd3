/*
 * Gets the controller's CA from secure storage by host, or downloads it. It issues a VPN
 * certificate by sending a fresh RSA public key to be signed, then stores the result together with
 * its private key. RetrieveCaCertificate must run first, because it sets the host under which the
 * CA is later stored. The provider remembers the last storage name so that RemoveClientCertificate
 * can clear that entry.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider
{
    /// <summary>
    /// A downloaded CA is kept in memory until a sign-in with it has succeeded (the VPN certificate was
    /// issued); only then is it stored as the controller's CA, so a CA whose fingerprint was refused is never pinned.
    /// </summary>
    public class CertificateProvider : ICertificateProvider
    {
        private readonly ISecureStorage _storage;
        /// <summary>
        /// Host of the last controller whose CA was retrieved; it stays null until
        /// RetrieveCaCertificate runs, and while it is null no CA is stored.
        /// </summary>
        private string _caHost;
        /// <summary>
        /// Storage name of the last stored VPN certificate; RemoveClientCertificate matches its
        /// suffix against a controller host.
        /// </summary>
        private string _certificateStorageName;

        public CertificateProvider(ISecureStorage storage)
        {
            _storage = storage;
        }

        public string CaCertificate { get; set; }

        public CertificationForceUpdate CertificationForceUpdate { get; set; }

        public X509Certificate2 VpnCertificate { get; private set; }

        public bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ClaimsToken claimsToken, ISecureStorage storage,
            string certificateStorageName)
        {
            // The key pair is made locally, and only the public key is sent, as a PEM
            // SubjectPublicKeyInfo.
            using (var key = RSA.Create(2048))
            {
                var pem = fetcher.SignVpnCertificate(claimsToken, key.ExportSubjectPublicKeyInfoPem());
                X509Certificate2 certificate;
                try
                {
                    using (var signed = X509Certificate2.CreateFromPem(pem))
                    using (var withKey = signed.CopyWithPrivateKey(key))
                    {
                        // The PKCS#12 round trip yields a certificate with its own exportable key,
                        // which stays usable after key and withKey are disposed.
                        certificate = X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null,
                            X509KeyStorageFlags.Exportable);
                    }
                }
                catch (CryptographicException e)
                {
                    // When the PEM cannot be read, nothing is stored and no state changes.
                    Log.Error($"The controller's VPN certificate is not usable: {e.Message}");
                    return false;
                }
                storage.StoreCertificate(certificateStorageName, Convert.ToBase64String(certificate.Export(X509ContentType.Pkcs12)));
                // The CA is stored only at this point, after a certificate has been issued with
                // it.
                if (_caHost != null) storage.StoreCaCertificate(_caHost, CaCertificate);
                _certificateStorageName = certificateStorageName;
                VpnCertificate = certificate;
                // A forced VPN certificate update counts as done here; a forced next-CA update is
                // left as it is.
                if (CertificationForceUpdate == CertificationForceUpdate.VpnCert)
                {
                    CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                }
                Log.Info($"VPN certificate '{certificate.Subject}' stored as '{certificateStorageName}'.");
                return true;
            }
        }

        public string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage)
        {
            _caHost = controllerUrl.Url.Host;
            var stored = storage.FetchCaCertificate(_caHost);
            // A stored CA takes precedence and null is returned, so a non-null result always means
            // a freshly downloaded CA.
            if (stored != null)
            {
                CaCertificate = stored;
                return null;
            }
            var pem = fetcher.GetCaCertificate(controllerUrl);
            // The downloaded PEM is kept only in memory until RetrieveVpnCertificate succeeds.
            CaCertificate = pem;
            return pem;
        }

        public void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ClaimsToken claimsToken)
        {
            var pem = fetcher.GetNextCaCertificate(claimsToken);
            // When there is no next CA, nothing is stored.
            if (pem != null)
            {
                Log.Info($"Next CA certificate of '{controllerUrl.Url.Host}' stored.");
                _storage.StoreNextCaCertificate(controllerUrl.Url.Host, pem);
            }
        }

        public void CleanLoginTokens()
        {
            // Drops only the in-memory certificate; the stored copy stays.
            VpnCertificate = null;
        }

        public void RemoveClientCertificate(ControllerUrl controllerUrl)
        {
            // A certificate is cleared only if its storage name ends with "@" plus the
            // controller's host; for example, "vpn@ctrl" matches host "ctrl". Clearing stores null
            // under that name.
            if (_certificateStorageName != null && _certificateStorageName.EndsWith("@" + controllerUrl?.Url.Host))
            {
                _storage.StoreCertificate(_certificateStorageName, null);
                _certificateStorageName = null;
            }
            // The in-memory certificate is dropped whether or not the stored one matched.
            VpnCertificate = null;
        }
    }
}
