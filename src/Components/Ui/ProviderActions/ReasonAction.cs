/*
 * User action with a claims suffix fixed at construction and a Reason assigned later. ToString
 * prints both together with the message, so Reason shows as empty until it is set.
 */
using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Action to tell why a reconnect (enforce) is needed.
    /// </summary>
    public class ReasonAction : UserAction
    {
        public string ClaimsSuffix { get; }

        public string Reason { get; set; }

        public ReasonAction(string id, string claimsSuffix, string message, string source) : base(id, message, source)
        {
            ClaimsSuffix = claimsSuffix;
        }

        public override string ToString()
        {
            return "ClaimsSuffix: " + ClaimsSuffix + ", Message: " + Message + ", Reason: " + Reason;
        }
        
        public override string Type => "reason";
    }
}
