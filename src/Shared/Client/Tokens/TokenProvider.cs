/*
 * Holds the current claims token and authorization data, with a validity state for each, and
 * raises an event whenever either is replaced. Setting a token marks it Valid and clearing it
 * marks it Expired. UpdateTokenId later lowers that state to NeedsRefresh or Expired when a
 * token's remaining time is reported, matching by token id. CleanUp clears both through the
 * setters, so listeners are handed null.
 */
using System;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;

namespace Shared.Client.Tokens
{
    public class TokenProvider : ITokenProvider
    {
        private ClaimsToken _claimsToken;
        private AuthorizationData _authorizationData;

        public event Action<ClaimsToken> OnClaimsTokenUpdated;
        public event Action<AuthorizationData> OnEntitlementTokensUpdated;

        public TokenValidity ClaimsTokenValidity { get; set; } = TokenValidity.Expired;

        public TokenValidity EntitlementTokensValidity { get; set; } = TokenValidity.Expired;

        public ClaimsToken ClaimsToken
        {
            get { return _claimsToken; }
            set
            {
                _claimsToken = value;
                ClaimsTokenValidity = value != null ? TokenValidity.Valid : TokenValidity.Expired;
                OnClaimsTokenUpdated?.Invoke(value);
            }
        }

        public AuthorizationData AuthorizationData
        {
            get { return _authorizationData; }
            set
            {
                _authorizationData = value;
                EntitlementTokensValidity = value != null ? TokenValidity.Valid : TokenValidity.Expired;
                OnEntitlementTokensUpdated?.Invoke(value);
            }
        }

        public EntitlementToken GetEntitlementToken(string siteName)
        {
            // Null when no authorization data is held or when no entitlement token's site name
            // matches; the first match wins.
            return _authorizationData?.Tokens.Find(t => t.SiteInfo.Name == siteName);
        }

        public void UpdateTokenId(string tokenId, int timeLeft)
        {
            // Any positive time left means a refresh: 30 gives NeedsRefresh, while 0 or less gives
            // Expired.
            var validity = timeLeft > 0 ? TokenValidity.NeedsRefresh : TokenValidity.Expired;
            // The claims token is checked first; an id that matches neither token changes nothing.
            if (_claimsToken?.Info.TokenId == tokenId)
            {
                Log.Info($"Claims token {tokenId} ends in {timeLeft} s.");
                ClaimsTokenValidity = validity;
            }
            else if (_authorizationData?.Tokens.Exists(t => t.TokenId == tokenId) == true)
            {
                Log.Info($"Entitlement token {tokenId} ends in {timeLeft} s.");
                EntitlementTokensValidity = validity;
            }
        }

        public void CleanUp()
        {
            ClaimsToken = null;
            AuthorizationData = null;
        }
    }
}
