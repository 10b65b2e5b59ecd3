using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Shared.Extensions
{
    /// <summary>
    /// Formatting helpers for log lines.
    /// </summary>
    public static class LogExtensions
    {
        /// <summary>
        /// Prefixes a message with the component's debug name and the calling member.
        /// </summary>
        public static string CreateCallerLog(this string debugName, string message, [CallerMemberName] string caller = "")
        {
            return $"[{debugName}] {caller}: {message}";
        }

        public static string PrintClassName(this object obj)
        {
            return obj?.GetType().Name ?? "null";
        }

        /// <summary>
        /// Joins the items as "a, b, c"; a null sequence gives an empty string.
        /// </summary>
        public static string ToArrayString<T>(this IEnumerable<T> items)
        {
            return items == null ? "" : string.Join(", ", items.Select(item => item?.ToString()));
        }
    }
}
