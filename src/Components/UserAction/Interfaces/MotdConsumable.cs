/*
 * A message-of-the-day notice, which the lifecycle logic turns into a MessageOfTheDayAction that
 * is fullscreen when FullScreen is set.
 */
namespace Shared.Client.Logic.Components.UserAction.Interfaces
{
    /// <summary>
    /// The controller's message of the day.
    /// </summary>
    public class MotdConsumable : IConsumable
    {
        public MotdConsumable(string message)
        {
            Message = message;
        }

        public string Message { get; }

        public bool FullScreen { get; private set; }

        /// <summary>
        /// FullScreen has a private setter, so this factory is the only way to set it.
        /// </summary>
        public static MotdConsumable GetFullScreen(string message)
        {
            return new MotdConsumable(message) { FullScreen = true };
        }
    }
}
