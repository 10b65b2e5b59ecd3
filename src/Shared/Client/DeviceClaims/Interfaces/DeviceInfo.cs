namespace Shared.Client.DeviceClaims.Interfaces
{
    /// <summary>
    /// Identity of this device, sent with sign-in and on-boarding; DeviceId must stay the same across runs.
    /// </summary>
    public class DeviceInfo
    {
        public DeviceInfo(string deviceId)
        {
            DeviceId = deviceId;
        }

        public string DeviceId { get; }
    }
}
