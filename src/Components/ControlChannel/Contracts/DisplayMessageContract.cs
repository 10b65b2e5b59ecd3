/*
 * The gateway sends this text-only notice with no remedy properties, unlike the otp, password and
 * reason prompts.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    /// <summary>
    /// Params of the gateway's display-message call.
    /// </summary>
    [DataContract]
    public class DisplayMessageContract
    {
        [DataMember(Name = "message")]
        public string Message { get; set; }

        /// <summary>
        /// The identifier of the action for this message.
        /// </summary>
        [DataMember(Name = "actionIdentifier")]
        public string ActionIdentifier { get; set; }
    }
}
