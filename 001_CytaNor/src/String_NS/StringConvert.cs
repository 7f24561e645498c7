using System;
using System.Text;

namespace String_NS
{
    /// <summary>
    /// String, BCD and hex conversions for the ISO 8583 messages. A BCD nibble above 9 stands for
    /// a track 2 separator ('=' is 0xD).
    /// </summary>
    static class StringConvert
    {
        /// <summary>Packs digits (and '=') two to a byte; an odd count gets a leading 0.</summary>
        public static byte[] StringToBCD(string s)
        {
            if (s.Length % 2 == 1)
                s = "0" + s;
            byte[] r = new byte[s.Length / 2];
            for (int i = 0; i < s.Length; i++)
            {
                int n = Nibble(s[i]);
                r[i / 2] |= (byte)(i % 2 == 0 ? n << 4 : n);
            }
            return r;
        }

        private static int Nibble(char c)
        {
            if (c >= '0' && c <= '9')
                return c - '0';
            if (c == '=' || c == 'D')
                return 0xD;
            throw new FormatException(string.Format("Not a digit: '{0}'", c));
        }

        /// <summary>The last nChar nibbles of the (nChar+1)/2 bytes at index.</summary>
        public static string BCDToString(byte[] r, int index, int nChar)
        {
            int nBytes = (nChar + 1) / 2;
            StringBuilder sb = new StringBuilder(nBytes * 2);
            for (int i = 0; i < nBytes; i++)
            {
                sb.Append(Digit(r[index + i] >> 4));
                sb.Append(Digit(r[index + i] & 0x0F));
            }
            return sb.ToString().Substring(nBytes * 2 - nChar);
        }

        private static char Digit(int n)
        {
            return n == 0xD ? '=' : (char)('0' + n);
        }

        public static byte[] HexToBytes(string s)
        {
            if (s.Length % 2 == 1)
                throw new FormatException("Odd hex length");
            byte[] r = new byte[s.Length / 2];
            for (int i = 0; i < r.Length; i++)
                r[i] = Convert.ToByte(s.Substring(2 * i, 2), 16);
            return r;
        }

        public static string BytesToHex(byte[] r, int index, int count)
        {
            return BitConverter.ToString(r, index, count).Replace("-", "");
        }

        public static bool IsDigits(string s)
        {
            foreach (char c in s)
                if (c < '0' || c > '9')
                    return false;
            return true;
        }

        /// <summary>Bytes to text one char each, so binary table data passes unchanged.</summary>
        public static string Latin1(byte[] r, int index, int count)
        {
            return Encoding.GetEncoding(28591).GetString(r, index, count);
        }

        public static byte[] Latin1(string s)
        {
            return Encoding.GetEncoding(28591).GetBytes(s);
        }
    }
}
