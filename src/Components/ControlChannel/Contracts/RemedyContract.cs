/*
 * The JSON fields shared by the otp, password and reason prompts. Derived contracts add only their
 * own fields, such as providerId, and the reason contract adds nothing.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    /// <summary>
    /// Common part of the gateway's remedy prompts (otp, password, reason).
    /// </summary>
    [DataContract]
    public abstract class RemedyContract
    {
        /// <summary>
        /// Each DataMember name is the exact JSON key the gateway uses in the call's params.
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "claimSuffix")]
        public string ClaimSuffix { get; set; }

        [DataMember(Name = "actionIdentifier")]
        public string ActionIdentifier { get; set; }
    }
}
