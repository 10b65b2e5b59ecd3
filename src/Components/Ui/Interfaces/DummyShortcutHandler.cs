/*
 * Shortcut handler that reports every URL as handled without acting on it.
 */
namespace Shared.Client.Logic.Components.Ui.Interfaces
{
	public class DummyShortcutHandler : IShortcutHandler
	{
		public bool HandleUrl(string url)
		{
			return true;
		}
	}
}
