using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// What the controller grants a signed-in user: one entitlement token per site, and the notices that go with them.
    /// </summary>
    public class AuthorizationData
    {
        public List<EntitlementToken> Tokens { get; set; } = new List<EntitlementToken>();

        public List<SiteEntitlements> SiteEntitlements { get; set; } = new List<SiteEntitlements>();

        public string MessageOfTheDay { get; set; }

        public string ClientUpdateUrl { get; set; }

        public List<RingfenceRuleContract> RingfenceRules { get; set; } = new List<RingfenceRuleContract>();
    }
}
