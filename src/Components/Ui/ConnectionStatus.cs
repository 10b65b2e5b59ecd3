/*
 * Connection states that a UI consumer reads and is notified of.
 */
namespace Shared.Client.Logic.Components.Ui
{
    public enum ConnectionStatus
    {
        Idle,
        Connecting,
        Connected,
        PartiallyConnected,
        NoneConnected,
        Disconnecting
    }
}
