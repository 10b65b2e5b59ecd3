/*
 * Exception for an invalid untrusted claims token; it holds only a message and its cause.
 */
using System;

namespace Shared.Base.Exceptions
{
    public class UntrustedClaimsTokenInvalidException : Exception
    {
        public UntrustedClaimsTokenInvalidException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
