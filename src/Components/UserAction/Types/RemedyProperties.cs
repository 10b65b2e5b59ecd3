using System;

namespace Shared.Client.Logic.Components.UserAction.Types
{
    /// <summary>
    /// What a gateway's remedy asks for: the claim its answer earns, the identity provider that checks it, and the
    /// name shown to the user.
    /// </summary>
    public class RemedyProperties
    {
        public RemedyProperties(string claimSuffix, Guid providerId, string displayName)
        {
            ClaimSuffix = claimSuffix;
            ProviderId = providerId;
            DisplayName = displayName;
        }

        public string ClaimSuffix { get; }

        public Guid ProviderId { get; }

        public string DisplayName { get; }

        public override string ToString()
        {
            return $"ClaimSuffix: {ClaimSuffix}, ProviderId: {ProviderId}, DisplayName: {DisplayName}";
        }
    }
}
