using System.Security.Cryptography;
using System.Text;

namespace MShared.Common
{
    public class Security
    {
        /// <summary>
        /// MD5 of the text's UTF-8 bytes as uppercase hex.
        /// </summary>
        public static string MD5Hash(string text)
        {
            var hash = MD5.HashData(Encoding.UTF8.GetBytes(text));
            return HexHelper.Bytes2Hex(hash, 0, hash.Length);
        }

        public static string Base64Decode(string data)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(data));
        }
    }
}
