/*
 * Fetches the controller's CA by URL, and its next CA with a claims token; CertificateProvider
 * treats a null next CA as none.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public interface ICaCertificateFetcher
    {
        string GetCaCertificate(ControllerUrl controllerUrl);

        string GetNextCaCertificate(ClaimsToken claimsToken);
    }
}
