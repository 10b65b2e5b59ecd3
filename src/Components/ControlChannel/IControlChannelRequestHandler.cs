namespace Shared.Client.Logic.Components.ControlChannel
{
    /// <summary>
    /// Handle of one login or update-tokens request, polled until its result is in.
    /// </summary>
    public interface IControlChannelRequestHandler
    {
        bool ResultCollected();

        /// <summary>
        /// Takes the result; rethrows the exception the request ended with.
        /// </summary>
        bool GetResult();
    }
}
