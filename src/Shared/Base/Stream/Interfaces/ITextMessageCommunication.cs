using System;

namespace Shared.Base.Stream.Interfaces
{
    public delegate void TextMessageReceivedDelegate(string message);

    public delegate void TextCommunicationClosedDelegate();

    /// <summary>
    /// A channel of whole text messages, one JSON-RPC message each.
    /// </summary>
    public interface ITextMessageCommunication : IDisposable
    {
        event TextMessageReceivedDelegate OnMessageReceived;

        event TextCommunicationClosedDelegate OnClosed;

        /// <summary>
        /// Throws IOException when the message cannot be sent.
        /// </summary>
        void Send(string message);
    }
}
