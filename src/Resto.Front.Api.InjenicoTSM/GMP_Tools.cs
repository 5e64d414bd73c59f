/*
 * Converts text to and from single-byte arrays for a Turkish code page. GetBytesFromString writes
 * each Turkish letter and the euro sign as a fixed byte and ends the array with a zero.
 * GetStringFromBytes reads those bytes back up to the first zero. The two SetEncoding overloads
 * decode through library encodings instead. For text made only of ASCII and the listed letters,
 * encoding and then decoding gives the input back.
 */
using System;
using System.Linq;
using System.Text;

namespace InjenicoTSM
{
    class GMP_Tools
    {


        /// <summary>
        /// Decodes the entire array as UTF-8. No zero terminator is looked for, so trailing zeros
        /// become '\0' characters in the result.
        /// </summary>
        public static string SetEncoding(byte[] arr)
        {
            return Encoding.UTF8.GetString(arr);
        }

        /// <summary>
        /// Decodes only len bytes starting at index, using the ISO-8859-9 encoding from the
        /// framework rather than the hand-written tables below.
        /// </summary>
        public static string SetEncoding(byte[] arr, int index, int len)
        {
            return Encoding.GetEncoding("iso-8859-9").GetString(arr, index, len);
        }

        /// <summary>
        /// The result is one byte longer than the string, so the caller gets a zero-terminated
        /// buffer; for example "Şİ" becomes {222, 221, 0}.
        /// </summary>
        public static byte[] GetBytesFromString(string str)
        {
            byte[] array = new byte[str.Length + 1];
            int num = 0;
            foreach (char current in str)
            {
                if (current == 'Ğ')
                {
                    array[num] = 208;
                }
                else if (current == 'Ü')
                {
                    array[num] = 220;
                }
                else if (current == 'Ş')
                {
                    array[num] = 222;
                }
                else if (current == 'İ')
                {
                    array[num] = 221;
                }
                else if (current == 'Ö')
                {
                    array[num] = 214;
                }
                else if (current == 'Ç')
                {
                    array[num] = 199;
                }
                else if (current == 'I')
                {
                    array[num] = 73;
                }
                else if (current == 'ğ')
                {
                    array[num] = 240;
                }
                else if (current == 'ü')
                {
                    array[num] = 252;
                }
                else if (current == 'ş')
                {
                    array[num] = 254;
                }
                else if (current == 'i')
                {
                    array[num] = 105;
                }
                else if (current == 'ö')
                {
                    array[num] = 246;
                }
                else if (current == 'ç')
                {
                    array[num] = 231;
                }
                else if (current == 'ı')
                {
                    array[num] = 253;
                }
                else if (current == '€')
                {
                    array[num] = 128;
                }
                else
                {
                    // Any character not listed above is cast to its code value. Convert.ToByte
                    // throws an OverflowException when that value is above 255. A null str fails
                    // earlier, when its Length is read.
                    array[num] = Convert.ToByte(current);
                }
                num++;
            }
            // After the loop, num equals str.Length, which is the last slot reserved for the
            // terminator.
            array[num] = 0;
            return array;
        }

        /// <summary>
        /// Reverses the byte table in GetBytesFromString. The capacity is set to the full array
        /// length, which is the most characters that can be appended.
        /// </summary>
        public static string GetStringFromBytes(byte[] byt)
        {
            StringBuilder stringBuilder = new StringBuilder(byt.Length);
            int num = 0;
            // Stops at the first zero byte or at the end of the array, so a buffer with no
            // terminator is also read; {73, 240, 0, 65} gives "Iğ", and the 65 after the zero is
            // never read.
            while (num < byt.Length && byt[num] != 0)
            {
                switch (byt[num])
                {
                    case 128:
                        stringBuilder.Append('€');
                        break;
                    case 231:
                        stringBuilder.Append('ç');
                        break;
                    case 199:
                        stringBuilder.Append('Ç');
                        break;
                    case 208:
                        stringBuilder.Append('Ğ');
                        break;
                    case 222:
                        stringBuilder.Append('Ş');
                        break;
                    case 221:
                        stringBuilder.Append('İ');
                        break;
                    case 246:
                        stringBuilder.Append('ö');
                        break;
                    case 214:
                        stringBuilder.Append('Ö');
                        break;
                    case 252:
                        stringBuilder.Append('ü');
                        break;
                    case 220:
                        stringBuilder.Append('Ü');
                        break;
                    case 253:
                        stringBuilder.Append('ı');
                        break;
                    case 254:
                        stringBuilder.Append('ş');
                        break;
                    case 240:
                        stringBuilder.Append('ğ');
                        break;
                    case 73:
                        stringBuilder.Append('I');
                        break;
                    case 105:
                        stringBuilder.Append('i');
                        break;
                    default:
                        // Every other byte becomes the character with the same code value, so a
                        // byte below 128 comes back as the same ASCII character.
                        stringBuilder.Append((char)byt[num]);
                        break;
                }
                num++;
            }
            return stringBuilder.ToString();
        }
    }
}
