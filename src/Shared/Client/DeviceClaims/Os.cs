namespace Shared.Client.DeviceClaims
{
    /// <summary>
    /// The operating system this client runs on.
    /// </summary>
    public class Os
    {
        public Os(string name, string version)
        {
            Name = name;
            Version = version;
        }

        public string Name { get; }

        public string Version { get; }
    }
}
