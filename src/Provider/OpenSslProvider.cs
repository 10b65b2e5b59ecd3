using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Client.Logic.Provider
{
    public static class OpenSslProvider
    {
        /// <summary>
        /// SHA-256 over the certificate's DER, upper-case hex without separators ("AB12CD...").
        /// </summary>
        public static string GetCertificateFingerprintSha256(string pemCertificate)
        {
            using (var certificate = X509Certificate2.CreateFromPem(pemCertificate))
            {
                return Convert.ToHexString(SHA256.HashData(certificate.RawData));
            }
        }
    }
}
