namespace Shared.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// A hash that is the same in every process (string.GetHashCode is randomised per process).
        /// </summary>
        public static int GetStableHashCode(this string value)
        {
            unchecked
            {
                int hash = 17;
                foreach (char c in value)
                {
                    hash = hash * 31 + c;
                }
                return hash;
            }
        }
    }
}
