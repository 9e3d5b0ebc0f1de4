using System.Text;
using System.Text.RegularExpressions;

namespace MShared.Common
{
    public class HexHelper
    {
        public static string CHAR16 = "0123456789ABCDEF";

        public static byte[] Hex2Bytes(string hex)
        {
            // An odd trailing character is dropped, so "ABC" yields one byte.
            var len = hex.Length >> 1;
            var bytes = new byte[len];
            for (var i = 0; i < len; i++)
            {
                var x = i << 1;
                // Lowercase letters are read as uppercase; other characters outside CHAR16 give
                // IndexOf -1, so callers should validate first.
                var b = (CHAR16.IndexOf(char.ToUpper(hex[x])) << 4) + CHAR16.IndexOf(char.ToUpper(hex[x + 1]));
                bytes[i] = (byte)b;
            }
            return bytes;
        }

        /// <summary>
        /// 将字节数组转为 HEX 字符串
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="start"> 起始下标 </param>
        /// <param name="end"> 结束下标 </param>
        /// <returns></returns>
        public static string Bytes2Hex(byte[] bytes, int start, int end)
        {
            var result = new StringBuilder(bytes.Length);
            // end is exclusive and capped at the array length, so ToString in Cache can pass pos
            // directly.
            for (var i = start; i < end && i < bytes.Length; i++)
            {
                var h = bytes[i] >> 4;
                var l = bytes[i] & 15;
                result.Append(new char[] { CHAR16[h], CHAR16[l] });
            }
            return result.ToString();
        }

        /// <summary>
        /// 检测是否是
        /// 偶数个长度
        /// 只包含 [0-9a-fA-F] 的16进制字符
        /// </summary>
        /// <returns></returns>
        public static bool Validate(string hex)
        {
            // An empty string fails because the pattern needs one character.
            var even = hex.Length % 2 == 0;
            var conform = new Regex(@"^[0-9A-F]+$").IsMatch(hex.ToUpper());
            return even && conform;
        }

        /// <summary>
        /// Reflected CRC-16 with polynomial 0xA001 and start value 0xFFFF over bytes start..end-1.
        /// </summary>
        public static ushort CRC16(byte[] bytes, int start, int end)
        {
            var crc = 0xffff;
            for (int i = start; i < end && i < bytes.Length; i++)
            {
                crc ^= bytes[i] & 0xff;
                for (int j = 0; j < 8; j++)
                {
                    crc = (crc & 1) == 1 ? ((crc >> 1) ^ 0xA001) : (crc >> 1);
                }
            }
            // The bytes are swapped so the low CRC byte comes first when the value is written high
            // byte first.
            crc = (crc >> 8) | (crc << 8);
            return Convert.ToUInt16(crc & 0xFFFF);
        }

        /// <summary>
        /// X2 only sets a minimum width, so 255 gives "FF" and 4096 gives "1000".
        /// </summary>
        public static string ToHex(long num)
        {
            return string.Format("{0:X2}", num);
        }
        public static string ToHex(int num)
        {
            return string.Format("{0:X2}", num);
        }
        public static string ToHex(short num)
        {
            return string.Format("{0:X2}", num);
        }
    }
}
