using System;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    /// <summary>
    /// The RADIUS challenge must be started again; Reason is the controller's message, if any.
    /// </summary>
    public class RadiusReinitializeException : Exception
    {
        public RadiusReinitializeException(HttpException innerException, string reason)
            : base(reason ?? innerException?.Message, innerException)
        {
            Reason = reason;
        }

        public string Reason { get; }
    }
}
