using System;
using System.Threading;

namespace Shared.Communication
{
    public static class CommunicationHelper
    {
        /// <summary>
        /// How long a request may wait for its answer.
        /// </summary>
        public static TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// A new source that cancels once RequestTimeout has passed; the caller disposes it.
        /// </summary>
        public static CancellationTokenSource GetTimeoutTokenSource()
        {
            return new CancellationTokenSource(RequestTimeout);
        }
    }
}
