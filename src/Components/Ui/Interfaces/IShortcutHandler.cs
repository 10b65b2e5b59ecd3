namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Opens an app-shortcut URL and tells whether it was handled.
    /// </summary>
    public interface IShortcutHandler
    {
        bool HandleUrl(string url);
    }
}
