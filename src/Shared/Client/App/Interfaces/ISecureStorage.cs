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

        void RemoveCredentials();

        void Wipe();
    }
}
