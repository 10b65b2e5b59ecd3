using System;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Action notifying the user about a Message of the Day sent from the controller.
    /// </summary>
    [DataContract(Name = "MessageOfTheDayAction", Namespace = "")]
    public class MessageOfTheDayAction : UserAction
    {
        private const string FixedId = "message-of-the-day";

        /// <summary>
        /// Fixed id, so the UI and the id map treat every message of the day as the same action.
        /// </summary>
        public MessageOfTheDayAction(string message) : base(FixedId, message, null)
        {
        }

        public override string ToString()
        {
            return "Message: " + Message;
        }
        
        public override string Type => "messageOfTheDay";
    }
}
