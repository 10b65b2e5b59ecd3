/*
 * Exception for a claims token needing a refresh; it holds only a message and its cause.
 */
using System;

namespace Shared.Base.Exceptions
{
    public class ClaimsTokenNeedsRefreshException : Exception
    {
        public ClaimsTokenNeedsRefreshException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
