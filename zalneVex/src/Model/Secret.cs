/*
 * Converts text to Base64 ciphertext and back with Triple DES, using an MD5 hash of a passphrase
 * as the cipher key. Encrypt and Decrypt build the same key and ECB settings, so text round-trips
 * only with the same passphrase. The one-argument overloads use the Key constant.
 */
namespace zalneVex.Model
{
    using System;
    using System.Security.Cryptography;
    using System.Text;
    public class Secret
    {

        private const string Key = "ENCRYPTION_KEY_PLACEHOLDER";

        public static string Encrypt(string strToEncrypt, string strKey)
        {
            TripleDESCryptoServiceProvider objDes = new TripleDESCryptoServiceProvider();
            MD5CryptoServiceProvider objHashMd5 = new MD5CryptoServiceProvider();
            // MD5 always yields 16 bytes, a length Triple DES accepts as its key.
            byte[] byteHash = objHashMd5.ComputeHash(ASCIIEncoding.ASCII.GetBytes(strKey));
            objDes.Key = byteHash;
            objDes.Mode = CipherMode.ECB;
            byte[] byteBuff = Encoding.UTF8.GetBytes(strToEncrypt);
            // ECB takes no IV, and the default PKCS7 padding fills to 8-byte blocks, so a 5-byte
            // input gives 8 cipher bytes, or 12 Base64 characters.
            return Convert.ToBase64String(objDes.CreateEncryptor().
            TransformFinalBlock(byteBuff, 0, byteBuff.Length));
        }

        public static string Encrypt(string strToEncrypt)
        {
            return Encrypt(strToEncrypt, Key);
        }

        public static string Decrypt(string strEncrypted, string strKey)
        {
            TripleDESCryptoServiceProvider objDes = new TripleDESCryptoServiceProvider();
            MD5CryptoServiceProvider objHashMd5 = new MD5CryptoServiceProvider();
            byte[] byteHash = objHashMd5.ComputeHash(ASCIIEncoding.ASCII.GetBytes(strKey));
            objDes.Key = byteHash;
            objDes.Mode = CipherMode.ECB;
            // Input that is not Base64 throws FormatException, and a wrong passphrase usually
            // fails at padding removal with a CryptographicException.
            byte[] byteBuff = Convert.FromBase64String(strEncrypted);
            return Encoding.UTF8.GetString(objDes.CreateDecryptor().TransformFinalBlock(byteBuff, 0, byteBuff.Length));
        }

        public static string Decrypt(string strEncrypted)
        {
            return Decrypt(strEncrypted, Key);
        }

    }
}
