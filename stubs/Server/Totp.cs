// Stand-in controller: RFC 6238 time-based one-time passwords (HMAC-SHA1, 30 s steps, 6 digits) from a base32 seed.
using System;
using System.Security.Cryptography;

namespace Stubs.Server
{
    public static class Totp
    {
        public static string Code(string base32Seed, long unixTime)
        {
            var counter = BitConverter.GetBytes(unixTime / 30);
            if (BitConverter.IsLittleEndian) Array.Reverse(counter);
            var hash = HMACSHA1.HashData(FromBase32(base32Seed), counter);
            var offset = hash[^1] & 0x0f;
            var value = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
            return (value % 1000000).ToString("D6");
        }

        /// <summary>Accepts the code of the current step and of the steps either side of it.</summary>
        public static bool Verify(string base32Seed, string code)
        {
            if (string.IsNullOrEmpty(base32Seed) || string.IsNullOrEmpty(code)) return false;
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            for (var step = -1; step <= 1; step++)
            {
                if (Code(base32Seed, now + step * 30) == code) return true;
            }
            return false;
        }

        private static byte[] FromBase32(string text)
        {
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            text = text.TrimEnd('=').ToUpperInvariant();
            var bytes = new byte[text.Length * 5 / 8];
            int buffer = 0, bits = 0, index = 0;
            foreach (var c in text)
            {
                buffer = (buffer << 5) | alphabet.IndexOf(c);
                bits += 5;
                if (bits >= 8)
                {
                    bytes[index++] = (byte) (buffer >> (bits - 8));
                    bits -= 8;
                }
            }
            return bytes;
        }
    }
}
