/*
 * Extension methods convert hex strings to byte arrays and back, and turn a character string into
 * a hex-style PIN string. Each method is a standalone transformation with no shared state.
 */
using System;
using System.Linq;
using System.Text;

namespace RKSV.Light.APDU.RegisterIntegration.Extensions
{
    public static class Extensions
    {
        public static byte[] ToByteArray( this string hex )
        {
            // Parses a two-character pair at each even index, so "0aff" becomes {0x0A, 0xFF}; an
            // odd-length input makes the last Substring run past the end and throw.
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }
        public static string ToHexString( this byte[] ba )
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);

            foreach (byte b in ba)
            {
                hex.AppendFormat("{0:x2}", b);
            }
            return hex.ToString();
        }
        public static string ToPIN(this string pin)
        {
            string ret = string.Empty;
            for (int i = 0; i < pin.Length; i++)
                ret = ret + "3" + pin[i];

            ret += "FFFFFFFFFFFF";
            return ret;
        }
    }
}
