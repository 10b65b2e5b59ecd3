using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// The outcome of one request: its result, or the exception it ended with.
    /// </summary>
    public class AsyncRequestResult<T>
    {
        public AsyncRequestResult(T result, Exception exception)
        {
            Result = result;
            Exception = exception;
        }

        public T Result { get; }

        public Exception Exception { get; }
    }
}
