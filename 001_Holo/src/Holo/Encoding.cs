using System;

namespace Holo
{
    /// <summary>
    /// The protocol's two number encodings: base64 (fixed length, 6 bits a character from '@')
    /// and VL64 (variable length wired ints).
    /// </summary>
    public static class Encoding
    {
        public static string encodeB64(int value)
        {
            return encodeB64(value, 2);
        }
        public static string encodeB64(int value, int length)
        {
            char[] chars = new char[length];
            for (int i = 0; i < length; i++)
                chars[i] = (char)(64 + ((value >> (6 * (length - 1 - i))) & 63));
            return new string(chars);
        }
        public static int decodeB64(string text)
        {
            int value = 0;
            foreach (char c in text)
                value = (value << 6) | (c - 64);
            return value;
        }

        /// <summary>
        /// The first character holds the byte count (bits 3-5), the sign (bit 2) and the lowest two
        /// bits of the value; each further character holds six more bits.
        /// </summary>
        public static string encodeVL64(int value)
        {
            char[] chars = new char[6];
            int count = 1;
            int abs = Math.Abs(value);
            chars[0] = (char)(64 + (abs & 3));
            for (abs >>= 2; abs != 0; abs >>= 6)
                chars[count++] = (char)(64 + (abs & 63));
            chars[0] = (char)(chars[0] | (count << 3) | (value < 0 ? 4 : 0));
            return new string(chars, 0, count);
        }
        /// <summary>
        /// Reads the first value off the text; anything after it is ignored.
        /// </summary>
        public static int decodeVL64(string text)
        {
            int count = (text[0] >> 3) & 7;
            int value = text[0] & 3;
            for (int i = 1, shift = 2; i < count; i++, shift += 6)
                value |= (text[i] & 63) << shift;
            return (text[0] & 4) == 4 ? -value : value;
        }
    }
}
