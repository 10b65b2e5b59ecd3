namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// State of a control channel to a gateway.
    /// </summary>
    public enum Connection
    {
        Connected,
        Disconnected
    }
}
