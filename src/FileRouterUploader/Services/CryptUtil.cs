using System;
using System.Text;

namespace FileRouterUploader.Services
{
    public static class CryptUtil
    {
        /// <summary>
        /// Encodes a value as the Base64 of its UTF-8 bytes
        /// </summary>
        /// <param name="value">Value to encode</param>
        public static string CodeString(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }
    }
}
