/*
 * Gives the operating system as one Os value.
 */
namespace Shared.Client.DeviceClaims.Interfaces
{
    public interface ISystemInformationProvider
    {
        Os OsInformation { get; }
    }
}
