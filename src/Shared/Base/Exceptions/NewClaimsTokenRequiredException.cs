/*
 * Exception for when a new claims token is required; it holds only a message and its cause.
 */
using System;

namespace Shared.Base.Exceptions
{
    public class NewClaimsTokenRequiredException : Exception
    {
        public NewClaimsTokenRequiredException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
