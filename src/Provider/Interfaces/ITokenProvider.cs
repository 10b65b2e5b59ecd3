using System;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Holds the session's claims token and entitlement tokens with their validity.
    /// </summary>
    public interface ITokenProvider
    {
        /// <summary>
        /// Setting a token marks it Valid and raises OnClaimsTokenUpdated (null = cleared).
        /// </summary>
        ClaimsToken ClaimsToken { get; set; }

        /// <summary>
        /// Setting it marks the entitlement tokens Valid and raises OnEntitlementTokensUpdated (null = cleared).
        /// </summary>
        AuthorizationData AuthorizationData { get; set; }

        TokenValidity ClaimsTokenValidity { get; set; }

        TokenValidity EntitlementTokensValidity { get; set; }

        event Action<ClaimsToken> OnClaimsTokenUpdated;

        event Action<AuthorizationData> OnEntitlementTokensUpdated;

        /// <summary>
        /// The entitlement token of the site with this name, or null.
        /// </summary>
        EntitlementToken GetEntitlementToken(string siteName);

        /// <summary>
        /// A gateway's notice that the token with this id ends in timeLeft seconds (0: it has ended).
        /// </summary>
        void UpdateTokenId(string tokenId, int timeLeft);

        void CleanUp();
    }
}
