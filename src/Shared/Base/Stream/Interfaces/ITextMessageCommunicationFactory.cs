namespace Shared.Base.Stream.Interfaces
{
    /// <summary>
    /// Opens the text-message channel that carries a gateway's JSON-RPC control channel.
    /// </summary>
    public interface ITextMessageCommunicationFactory
    {
        ITextMessageCommunication Create(string siteId, string gatewayName, string controlChannelUrl);
    }
}
