using System;

namespace Shared.Base.Exceptions
{
    /// <summary>
    /// The gateway no longer knows the session.
    /// </summary>
    public class SessionNotFoundException : Exception
    {
        public SessionNotFoundException()
            : base("Session not found.")
        {
        }
    }
}
