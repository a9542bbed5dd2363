// Stand-in for the maker's HLSCryptoNet library, which cannot be had here: real AES (with a key
// of this stand-in's own, so values it encrypts are not those of the real library) and MD5.
using System;
using System.Security.Cryptography;
using System.Text;

namespace HLSCryptoNet
{
    public class AES
    {
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("QeDataNet-stub-k");
        private static readonly byte[] IV = Encoding.ASCII.GetBytes("QeDataNet-stubIV");

        public string encryptToHex(string plain)
        {
            byte[] data = Encoding.UTF8.GetBytes(plain);
            using (Aes aes = Create())
                return Util.ToHex(aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length));
        }

        public string decryptHex(string hex)
        {
            byte[] data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++)
                data[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            using (Aes aes = Create())
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
        }

        private static Aes Create()
        {
            Aes aes = Aes.Create();
            aes.Key = Key;
            aes.IV = IV;
            return aes;
        }
    }

    public static class Util
    {
        public static string getMD5Hash(string input)
        {
            using (MD5 md5 = MD5.Create())
                return ToHex(md5.ComputeHash(Encoding.UTF8.GetBytes(input)));
        }

        internal static string ToHex(byte[] bytes)
        {
            StringBuilder hex = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                hex.Append(b.ToString("x2"));
            return hex.ToString();
        }
    }
}
