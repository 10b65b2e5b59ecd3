namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Why a control channel closed.
    /// </summary>
    public enum DisconnectReason
    {
        General
    }
}
