/*
 * A plain Exception subtype that carries only its message text.
 */
using System;

namespace Shared.Openssl.Exceptions
{
    public class CertificateInvalidException : Exception
    {
        public CertificateInvalidException(string message)
            : base(message)
        {
        }
    }
}
