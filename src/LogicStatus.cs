/*
 * Three statuses of the logic: idle, running and working.
 */
namespace Shared.Client.Logic
{
    public enum LogicStatus
    {
        Idle,
        Running,
        Working
    }
}
