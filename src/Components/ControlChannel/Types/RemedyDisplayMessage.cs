/*
 * The remedy type for a plain gateway message; it carries a message and an action identifier.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class RemedyDisplayMessage : Remedy
    {
        /// <summary>
        /// Passes null properties, so RemedyProperties is always null for this type.
        /// </summary>
        public RemedyDisplayMessage(string message, string actionIdentifier) : base(message, null, actionIdentifier)
        {
        }
    }
}
