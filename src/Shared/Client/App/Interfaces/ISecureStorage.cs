using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces
{
    /// <summary>
    /// The client's secrets: on-boarding cookies, controller CAs (current and next), VPN certificates, credentials.
    /// A null value removes an entry; a missing entry reads as null.
    /// </summary>
    public interface ISecureStorage
    {
        string FetchOnBoardingCookie(string key);

        void StoreOnBoardingCookie(string key, string cookie);

        string FetchCaCertificate(string host);

        void StoreCaCertificate(string host, string pemCertificate);

        string FetchNextCaCertificate(string host);

        void StoreNextCaCertificate(string host, string pemCertificate);

        /// <summary>
        /// The next CA of host becomes its CA, and every on-boarding cookie keyed under oldOnBoardingPrefix moves
        /// to newOnBoardingPrefix.
        /// </summary>
        void MigrateNextCaCertificate(string host, string oldOnBoardingPrefix, string newOnBoardingPrefix);

        /// <summary>
        /// A certificate with its private key (base64 PKCS#12).
        /// </summary>
        void StoreCertificate(string name, string pkcs12);

        /// <summary>
        /// The stored certificates, with their private keys.
        /// </summary>
        List<X509Certificate2> FetchCertificates();

        /// <summary>
        /// Keeps the credentials the user asked to be remembered.
        /// </summary>
        void StoreCredentials(Credentials credentials);

        void RemoveCredentials();

        void Wipe();
    }
}
