using System.ComponentModel;
using System.Diagnostics;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Hands every URL to the desktop's opener (xdg-open on Linux); false when none can open it.
    /// </summary>
    public class DesktopShortcutHandler : IShortcutHandler
    {
        public bool HandleUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
                return true;
            }
            catch (Win32Exception e)
            {
                Log.Warn($"No opener for '{url}': {e.Message}");
                return false;
            }
        }
    }
}
