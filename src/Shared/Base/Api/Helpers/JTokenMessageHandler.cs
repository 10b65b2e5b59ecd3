using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Base.Api.Helpers
{
    /// <summary>
    /// Carries JSON-RPC over a channel of whole JSON messages (one message per packet, no framing):
    /// each written message goes to the send callback, each received one is queued for reading.
    /// Complete ends the reading side, which JsonRpc takes as the remote closing.
    /// </summary>
    public class JTokenMessageHandler : MessageHandlerBase
    {
        private readonly Action<JToken> _send;
        private readonly Channel<JToken> _received = Channel.CreateUnbounded<JToken>();

        public JTokenMessageHandler(Action<JToken> send)
            : base(new JsonMessageFormatter())
        {
            _send = send;
        }

        public override bool CanRead => true;

        public override bool CanWrite => true;

        public void Receive(JToken message)
        {
            _received.Writer.TryWrite(message);
        }

        public void Complete()
        {
            _received.Writer.TryComplete();
        }

        protected override async ValueTask<JsonRpcMessage> ReadCoreAsync(CancellationToken cancellationToken)
        {
            while (await _received.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            {
                if (_received.Reader.TryRead(out var message))
                {
                    return ((JsonMessageFormatter) Formatter).Deserialize(message);
                }
            }

            return null;
        }

        protected override ValueTask WriteCoreAsync(JsonRpcMessage content, CancellationToken cancellationToken)
        {
            _send(((JsonMessageFormatter) Formatter).Serialize(content));
            return default;
        }

        protected override ValueTask FlushAsync(CancellationToken cancellationToken)
        {
            return default;
        }
    }
}
