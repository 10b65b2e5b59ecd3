using System.Globalization;
using System.Resources;
using Shared.Debug;

namespace Shared.Client.Resources
{
    /// <summary>
    /// Looks up user-facing texts in the DisplayMessages resource for the language the UI asked for.
    /// </summary>
    public static class I18NHelper
    {
        private static readonly ResourceManager Resources =
            new ResourceManager("Shared.Client.Resources.DisplayMessages", typeof(I18NHelper).Assembly);

        private static CultureInfo _culture = CultureInfo.InvariantCulture;

        /// <summary>
        /// The text for the key, or the key itself when the resource has none.
        /// </summary>
        public static string Localize(string key)
        {
            return Resources.GetString(key, _culture) ?? key;
        }

        /// <summary>
        /// Takes a locale such as "en-US" or "en_US"; an unknown one leaves the language unchanged.
        /// </summary>
        public static void SetLanguageFromLocale(string locale)
        {
            try
            {
                _culture = CultureInfo.GetCultureInfo((locale ?? "").Replace('_', '-'));
            }
            catch (CultureNotFoundException)
            {
                Log.Warn($"Unknown locale '{locale}', the language stays '{_culture.Name}'.");
            }
        }
    }
}
