/*
 * Plain action with a read-only message set at construction. Unlike UserAction, it has no id,
 * source or type tag.
 */
using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Base class for system information.
    /// </summary>
    public class SystemInformationAction : Action
    {
        public SystemInformationAction(string message)
        {
            Message = message;
        }

        public string Message { get; }

        public override string ToString()
        {
            return "Message: " + Message;
        }
    }
}
