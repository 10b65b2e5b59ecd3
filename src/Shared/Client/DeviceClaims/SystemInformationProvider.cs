using System;
using System.Runtime.InteropServices;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.DeviceClaims
{
    /// <summary>
    /// Reads the system information from the runtime.
    /// </summary>
    public class SystemInformationProvider : ISystemInformationProvider
    {
        public Os OsInformation { get; } = new Os(RuntimeInformation.OSDescription, Environment.OSVersion.Version.ToString());
    }
}
