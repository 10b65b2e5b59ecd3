using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.UserAction.Types
{
    /// <summary>
    /// An app shortcut that could not be launched; Source is the shortcut.
    /// </summary>
    public class UnsupportedShortcutConsumable : IConsumable
    {
        public UnsupportedShortcutConsumable(string source)
        {
            Source = source;
        }

        public string Source { get; }
    }
}
