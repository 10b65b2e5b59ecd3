namespace Shared.Client.App.Interfaces
{
    public interface IPlatformTools
    {
        bool Pause { set; }

        /// <summary>
        /// False while the client is paused; the logic loop then skips its sub-logics.
        /// </summary>
        bool ShouldIBeRunning { get; }
    }
}
