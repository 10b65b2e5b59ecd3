/*
 * User action with only an id and a message, no source and no priority. It serializes under the
 * type tag displayMessage.
 */
using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// A dummy action to display message
    /// </summary>
    public class DisplayMessageAction : UserAction
    {
        public DisplayMessageAction(string id, string message) : base(id, message, null)
        {
        }

        public override string ToString()
        {
            return "Message: " + Message;
        }
        
        public override string Type => "displayMessage";
    }
}
