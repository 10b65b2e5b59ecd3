/*
 * Exception for when a new entitlement token is required; it holds only a message and its cause.
 */
using System;

namespace Shared.Base.Exceptions
{
    public class NewEntitlementTokenRequiredException : Exception
    {
        public NewEntitlementTokenRequiredException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
