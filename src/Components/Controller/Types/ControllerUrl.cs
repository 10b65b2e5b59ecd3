using System;
using Shared.Client.Spa;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// Equality for this type is not overridden here, so the hash matches for equal URLs but
    /// references are still compared.
    /// </summary>
    public class ControllerUrl
    {
        public readonly Uri Url;
        public readonly SpaConfig Spa;

        public ControllerUrl(Uri url, SpaConfig spa = null)
        {
            Url = url;
            Spa = spa;
        }

        public override string ToString()
        {
            return Url.ToString();
        }

        // Needed for MRU list https://docs.microsoft.com/en-us/windows/communitytoolkit/controls/mostrecentlyused
        // and IEqualityComparer<ControllerUrl> implementation.
        // One should not cache the Controller URL to be used as persistent key.
        public override int GetHashCode()
        {
            // Uses a stable hash of the URL text rather than the runtime string hash; a null Url
            // hashes to 0.
            int hash = Url != null ? Url.ToString().GetStableHashCode() : 0;
            return hash;
        }
    }
}
