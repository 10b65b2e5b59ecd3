/*
 * Reads the version of the assembly that holds this class as a three-part string; Current is the
 * only way to get an instance.
 */
using System.Reflection;

namespace Shared.Utility.Version
{
    /// <summary>
    /// The version of this client, from its assembly.
    /// </summary>
    public class ApplicationVersion
    {
        private ApplicationVersion(string version)
        {
            Version = version;
        }

        public string Version { get; }

        public static ApplicationVersion Current()
        {
            var version = typeof(ApplicationVersion).Assembly.GetName().Version;
            return new ApplicationVersion(version?.ToString(3) ?? "0.0.0");
        }
    }
}
