using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public delegate void AppUpdateDelegate(AppsContract apps);

    /// <summary>
    /// Source of the app lists a gateway pushes.
    /// </summary>
    public interface IControlChannelAppUpdate
    {
        event AppUpdateDelegate OnAppUpdate;
    }
}
