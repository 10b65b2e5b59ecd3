using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// A gateway prompt to show to the user. ActionIdentifier becomes the id of the UI action.
    /// </summary>
    public abstract class Remedy
    {
        protected Remedy(string message, RemedyProperties remedyProperties, string actionIdentifier)
        {
            Message = message;
            RemedyProperties = remedyProperties;
            ActionIdentifier = actionIdentifier;
        }

        public string Message { get; }

        /// <summary>
        /// Null for a display message.
        /// </summary>
        public RemedyProperties RemedyProperties { get; }

        public string ActionIdentifier { get; }

        public override string ToString()
        {
            return $"ActionIdentifier: {ActionIdentifier}, Message: {Message}, RemedyProperties: {RemedyProperties}";
        }
    }
}
