/*
 * Builds random strings from a given character set using a cryptographic random number generator.
 * Each character is chosen by making a 32-bit unsigned value from four random bytes and reducing
 * it modulo the size of the set.
 */
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace mideDor
{
    public class RandomStringGenerator
    {
        public static readonly string UPPERCASE_LETTERS = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        public static readonly string LOWERCASE_LETTERS = UPPERCASE_LETTERS.ToLowerInvariant();
        public static readonly string LETTERS = UPPERCASE_LETTERS + LOWERCASE_LETTERS;
        public static readonly string DIGITS = "0123456789";
        public static readonly string LETTERS_AND_DIGITS = LETTERS + DIGITS;
        public static readonly string SYMBOLS = @"!""#$%&'()*+,-./:;<?@[\]^_`{|}~";
        public static readonly string LETTERS_DIGITS_SYMBOLS = LETTERS_AND_DIGITS + SYMBOLS;
        
        /// <summary>
        /// One generator instance is shared by all calls.
        /// </summary>
        public static readonly RandomNumberGenerator random = new RNGCryptoServiceProvider();

        private static uint nextUInt()
        {
            var rndBytes = new byte[4];
            random.GetBytes(rndBytes);
            // Assembles the four bytes little-endian into the full 0 to 4294967295 range.
            return rndBytes[0] + ((uint)rndBytes[1] << 8) + ((uint)rndBytes[2] << 16) + ((uint)rndBytes[3] << 24);
        }

        private static uint nextUInt(uint max)
        {
            // Returns a value from 0 to max inclusive. For max 61 the remainder is taken modulo
            // 62, giving 0 to 61.
            return nextUInt() % (max + 1);
        }

        public static string generateRandomString(string chars, int length)
        {
            // A zero or negative length returns an empty string. An empty chars with a positive
            // length makes max wrap to uint.MaxValue, and max + 1 wraps to 0, so the modulo throws
            // DivideByZeroException.
            if (length <= 0)
            {
                return "";
            }
            
            StringBuilder str = new StringBuilder();

            for (int i = 0; i < length; i++)
            {
                // With LETTERS_AND_DIGITS, 62 characters, each index comes from nextUInt(61).
                str.Append(chars[(int) nextUInt((uint) (chars.Count() - 1))]);
            }
            
            return str.ToString();
        }
    }
}
