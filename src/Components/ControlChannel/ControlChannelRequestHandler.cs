/*
 * Holds the single bool outcome of one control-channel request until it is read.
 * ControlChannelClient passes the delegate from CreateRequest to its task continuation, which
 * calls CollectResult on a thread-pool thread. The caller checks ResultCollected, then calls
 * GetResult, which returns the value or throws the stored exception, and clears it. Every access
 * to the result goes through one lock.
 */
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Debug;
using Shared.Extensions;
using System;
using System.Threading;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelRequestHandler : IControlChannelRequestHandler
    {
        private readonly string _debugName;

        private AsyncRequestResult<bool> _result;
        private readonly object _requestLock = new object();
        /// <summary>
        /// Set each time a result is collected.
        /// </summary>
        private readonly AutoResetEvent _waitForResult = new AutoResetEvent(false);

        public ControlChannelRequestHandler(string debugName)
        {
            _debugName = debugName;
        }

        public Action<AsyncRequestResult<bool>, string> CreateRequest()
        {
            return CollectResult;
        }

        /// <summary>
        /// A second call before GetResult overwrites the first result. A false result is logged at
        /// debug level whether the gateway replied false or the request failed.
        /// </summary>
        private void CollectResult(AsyncRequestResult<bool> requestResult, string requesterName)
        {
            lock (_requestLock)
            {
                Log.Trace(LogExtensions.CreateCallerLog(_debugName, $"Collected result for '{requesterName}' with result '{requestResult.Result}' and exception '{requestResult.Exception}'."));

                if (!requestResult.Result)
                {
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Request for '{requesterName}' failed with exception '{requestResult.Exception}'."));
                }

                _result = new AsyncRequestResult<bool>(requestResult.Result, requestResult.Exception);

                _waitForResult.Set();
            }
        }

        /// <summary>
        /// Clearing the field makes ResultCollected return false again, so each collected result
        /// can be read once.
        /// </summary>
        public bool GetResult()
        {
            lock (_requestLock)
            {
                var result = _result;
                _result = null;

                if (result.Exception != null)
                {
                    throw result.Exception;
                }

                return result.Result;
            }
        }

        public bool ResultCollected()
        {
            lock (_requestLock)
            {
                return _result != null;
            }
        }
    }
}
