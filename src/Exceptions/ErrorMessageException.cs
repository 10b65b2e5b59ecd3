using System;

namespace Shared.Client.Logic.Exceptions
{
    /// <summary>
    /// An error whose message is shown to the user as it is; ExtraMessage carries the
    /// controller's own reason, when it gave one.
    /// </summary>
    public class ErrorMessageException : Exception
    {
        public ErrorMessageException(string message)
            : base(message)
        {
        }

        public ErrorMessageException(string message, string extraMessage)
            : base(message)
        {
            ExtraMessage = extraMessage;
        }

        public string ExtraMessage { get; }
    }
}
