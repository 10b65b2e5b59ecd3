/*
 * Builds the key under which an on-boarding cookie is stored: the CA certificate's SHA-256
 * fingerprint, the provider's user section and the device id, joined by dashes. It returns null
 * when the user section is empty.
 */
using System.Text.RegularExpressions;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;

namespace Shared.Client.Logic.Components.Controller
{
    public static class ControllerOnBoarding
    {
        public static string DistinguishedOnBoardingCookieKey(string caCertificate, IdentityProvider provider,
            DeviceInfo deviceInfo)
        {
            var userSection = provider.CreateDistinguishedOnBoardingCookieKey();
            return DistinguishedOnBoardingCookieKey(caCertificate, userSection, deviceInfo);
        }

        public static string DistinguishedOnBoardingCookieKey(string caCertificate,
            string userSection, DeviceInfo deviceInfo)
        {
            if (string.IsNullOrEmpty(userSection)) return null;

            var prefix = GetOnBoardingPrefix(caCertificate);
            return $"{prefix}-{userSection}-{deviceInfo.DeviceId}";
        }

        public static string GetOnBoardingPrefix(string caCertificate)
        {
            var sha256Thumbprint = OpenSslProvider.GetCertificateFingerprintSha256(caCertificate);
            // Lowercases the fingerprint and puts a colon after every pair of characters except
            // the last, so "AB12CD" becomes "ab:12:cd".
            return "onboardingcookie-" + Regex.Replace(sha256Thumbprint.ToLower(), "(..(?!$))", "$1:");
        }
    }
}
