/*
 * The remedy type for the gateway's one-time-password prompt, with the gateway's remedy
 * properties.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class RemedyOtp : Remedy
    {
        public RemedyOtp(string message, RemedyProperties remedyProperties, string actionIdentifier)
            : base(message, remedyProperties, actionIdentifier)
        {
        }
    }
}
