/*
 * Returns a signed VPN certificate string for a claims token and RSA public key.
 */
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public interface IVpnCertificateFetcher
    {
        string SignVpnCertificate(ClaimsToken token, string rsaPublicKey);
    }
}
