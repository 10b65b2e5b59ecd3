using Shared.Client.Logic.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    /// <summary>
    /// The controller refused the requested API version; MaxVersion is the highest it serves.
    /// </summary>
    public class ControllerApiVersionIncompatibleException : ApiVersionIncompatibleException
    {
        public ControllerApiVersionIncompatibleException(string message, int maxVersion)
            : base(message)
        {
            MaxVersion = maxVersion;
        }

        public int MaxVersion { get; }
    }
}
