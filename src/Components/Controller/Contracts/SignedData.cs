using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Proof of holding a client certificate's key: the certificate (PEM), the data (unix time of signing) and
    /// its RSA SHA-256 signature (base64).
    /// </summary>
    public class SignedData
    {
        public string Certificate { get; set; }

        public string Data { get; set; }

        public string Signature { get; set; }

        /// <summary>
        /// Signs the current time with the certificate's private key (CryptographicException without one).
        /// </summary>
        public static SignedData Create(X509Certificate2 certificate)
        {
            var data = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            using (var key = certificate.GetRSAPrivateKey() ?? throw new CryptographicException("The certificate has no RSA private key"))
            {
                return new SignedData
                {
                    Certificate = certificate.ExportCertificatePem(),
                    Data = data,
                    Signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(data), HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1))
                };
            }
        }

        public JObject ToJson()
        {
            return new JObject { ["certificate"] = Certificate, ["data"] = Data, ["signature"] = Signature };
        }
    }
}
