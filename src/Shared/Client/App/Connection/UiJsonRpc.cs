using System;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Client.App.Connection
{
    /// <summary>
    /// The JSON-RPC connection of one UI. A RemoteInvocationException thrown by an API method is answered with its
    /// own error code, message and data (so a refused call on a secondary connection reaches the UI as -10);
    /// other exceptions are answered as StreamJsonRpc does.
    /// </summary>
    public class UiJsonRpc : JsonRpc
    {
        public UiJsonRpc(IJsonRpcMessageHandler messageHandler) : base(messageHandler)
        {
        }

        protected override JsonRpcError.ErrorDetail CreateErrorDetails(JsonRpcRequest request, Exception exception)
        {
            if (exception is RemoteInvocationException invocationException)
            {
                return new JsonRpcError.ErrorDetail
                {
                    Code = (JsonRpcErrorCode)invocationException.ErrorCode,
                    Message = invocationException.Message,
                    Data = invocationException.ErrorData
                };
            }
            return base.CreateErrorDetails(request, exception);
        }
    }
}
