namespace Shared.Client.Logic.Components.ClientApps.Interfaces
{
    /// <summary>
    /// Launches an app shortcut; the client-apps logic calls it when the user picks an app.
    /// </summary>
    public interface IAppLauncher
    {
        void Launch(string uri, string source);
    }
}
