/*
 * Each property looks its text up again on every read, through I18NHelper.Localize with its own
 * name as the key. A change of language therefore applies to the next read, and a key missing from
 * the resource comes back as the key itself.
 */
namespace Shared.Client.Resources
{
    /// <summary>
    /// The user-facing texts, from DisplayMessages.resx in the current language.
    /// </summary>
    public static class DisplayMessages
    {
        /// <summary>
        /// The property name must match the resource key exactly; if they differ, the UI shows the
        /// raw name.
        /// </summary>
        public static string AdditionalAuthenticationFailed => I18NHelper.Localize(nameof(AdditionalAuthenticationFailed));

        public static string ApiIncompatibleError => I18NHelper.Localize(nameof(ApiIncompatibleError));

        public static string CertificateFailed => I18NHelper.Localize(nameof(CertificateFailed));

        public static string ControllerConnectionError => I18NHelper.Localize(nameof(ControllerConnectionError));

        public static string InternalError => I18NHelper.Localize(nameof(InternalError));

        public static string InvalidCertificateError => I18NHelper.Localize(nameof(InvalidCertificateError));

        public static string InvalidIdentityProvider => I18NHelper.Localize(nameof(InvalidIdentityProvider));

        public static string InvalidOtp => I18NHelper.Localize(nameof(InvalidOtp));

        public static string InvalidPassword => I18NHelper.Localize(nameof(InvalidPassword));

        public static string InvalidProfileUrl => I18NHelper.Localize(nameof(InvalidProfileUrl));

        public static string LicenseError => I18NHelper.Localize(nameof(LicenseError));

        public static string LoginFailed => I18NHelper.Localize(nameof(LoginFailed));

        public static string NoEntitlementToken => I18NHelper.Localize(nameof(NoEntitlementToken));

        public static string NotAController => I18NHelper.Localize(nameof(NotAController));

        public static string OnBoardingFailedError => I18NHelper.Localize(nameof(OnBoardingFailedError));

        public static string OnBoardingRequired => I18NHelper.Localize(nameof(OnBoardingRequired));

        public static string PleaseContactYourAdministrator => I18NHelper.Localize(nameof(PleaseContactYourAdministrator));

        /// <summary>
        /// A new message needs a resource entry and a property of the same name.
        /// </summary>
        public static string SamlFailed => I18NHelper.Localize(nameof(SamlFailed));
    }
}
