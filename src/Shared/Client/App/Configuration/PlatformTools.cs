/*
 * ShouldIBeRunning is just the negation of Pause; nothing else affects it.
 */
using Shared.Client.App.Interfaces;

namespace Shared.Client.App.Configuration
{
    public class PlatformTools : IPlatformTools
    {
        public bool Pause { get; set; }

        public bool ShouldIBeRunning => !Pause;
    }
}
