namespace Shared.Debug
{
    /// <summary>
    /// Log levels from the most to the least verbose. The numbers are shared with the native
    /// proxy, which reports its own lines with them.
    /// </summary>
    public enum LogLevel
    {
        Trace = 0,
        Dump = 1,
        Debug = 2,
        Info = 3,
        Warn = 4,
        Error = 5,
        Fatal = 6
    }
}
