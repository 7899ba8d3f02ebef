/*
 * Extension helpers that convert between hexadecimal text and byte arrays, and that build a PIN
 * string by putting the character 3 before each input character.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RKSV.Common.Extensions
{
    public static class Extensions
    {
        /// <summary>
        /// Creates byte array from string
        /// </summary>
        /// <param name="hex">HEX string to convert</param>
        /// <returns>Byte Array as HEX</returns>
        public static byte[] ToByteArray(this String hex)
        {
            // Takes every even index and parses the two characters from there as one base-16 byte,
            // so "0aFF" gives {0x0A, 0xFF}; an odd length makes the last Substring throw, and a
            // non-hex character throws FormatException.
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }

        /// <summary>
        /// Converts Byte Array to HEX string representation
        /// </summary>
        /// <param name="ba">Byte Array</param>
        /// <returns>HEX String</returns>
        public static string ToHexString(this byte[] ba)
        {
            if (ba == null)
                return "";

            StringBuilder hex = new StringBuilder(ba.Length * 2);
            // Each byte becomes two lower-case digits, so {0x0A, 0xFF} gives "0aff".
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        public static string ToHexString(this byte b)
        {
            StringBuilder hex = new StringBuilder(2);
            hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        public static string ToPIN(this string pin)
        {
            string returnvalue = string.Empty;

            for (int i = 0; i < pin.Length; i++)
            {
                // Puts "3" before each character, so "1234" becomes "31323334"; an empty input
                // returns an empty string.
                returnvalue = returnvalue + "3" + pin[i];
            }
            return returnvalue;
        }
    }
}
