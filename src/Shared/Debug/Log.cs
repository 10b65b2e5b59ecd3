/*
 * Every level method funnels into Write, which compares the level's enum number with Level and
 * serializes console writes under one lock.
 */
using System;

namespace Shared.Debug
{
    /// <summary>
    /// Writes one line per message to standard error, dropping the ones below <see cref="Level"/>.
    /// </summary>
    public static class Log
    {
        private static readonly object WriteLock = new object();

        public static LogLevel Level { get; set; } = LogLevel.Info;

        public static bool IsDebugEnabled => Level <= LogLevel.Debug;

        public static void Trace(string message) => Write(LogLevel.Trace, message);

        public static void Dump(string message) => Write(LogLevel.Dump, message);

        public static void Debug(string message) => Write(LogLevel.Debug, message);

        public static void Info(string message) => Write(LogLevel.Info, message);

        public static void Warn(string message) => Write(LogLevel.Warn, message);

        public static void Error(string message) => Write(LogLevel.Error, message);

        public static void Fatal(string message) => Write(LogLevel.Fatal, message);

        private static void Write(LogLevel level, string message)
        {
            // Enum numbers order verbosity, so with Level at Info (3), Debug (2) is dropped and
            // Warn (4) is kept.
            if (level < Level)
                return;

            lock (WriteLock)
            {
                // The level name is upper-cased and padded to five columns, the longest name's
                // length, so every message starts at the same column.
                Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level.ToString().ToUpperInvariant(),-5} {message}");
            }
        }
    }
}
