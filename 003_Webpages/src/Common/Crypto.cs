/*
 * Encrypts and decrypts strings with AES-256 in CBC mode; eraServer uses decryptString for stored
 * server passwords. Both methods derive the 32-byte key from the passphrase with
 * PasswordDeriveBytes and no salt, and use the same fixed IV, so a value can be decrypted only
 * with the passphrase it was encrypted with. Ciphertext travels as Base64.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Common
{
    public class Crypto
    {

        /// <summary>
        /// Its 16 characters give 16 bytes, which matches the 128-bit block size that
        /// RijndaelManaged uses by default, as CreateEncryptor requires.
        /// </summary>
        private const string IV = "asV92E74zt7QZGnN";
        /// <summary>
        /// In bits; keySize / 8 = 32 key bytes.
        /// </summary>
        private const int keySize = 256;

        /// <summary>
        /// Encrypt a string.
        /// </summary>
        /// <param name="inputText"></param>
        /// <param name="passPhrase">Password to encrypt string. Must match decryptString()'s password.</param>
        /// <returns></returns>
        public static string encryptString(string inputText, string passPhrase)
        {
            byte[] byteIV = System.Text.Encoding.UTF8.GetBytes(IV);
            byte[] byteText = System.Text.Encoding.UTF8.GetBytes(inputText);

            // With a null salt, the same passphrase always yields the same 32-byte key, which is
            // what lets decryptString rebuild it.
            byte[] byteKey = new PasswordDeriveBytes(passPhrase, null).GetBytes(keySize / 8);
            RijndaelManaged rijndaelManaged = new RijndaelManaged() { Mode = CipherMode.CBC };
            ICryptoTransform encryptor = rijndaelManaged.CreateEncryptor(byteKey, byteIV);
            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
            
            cryptoStream.Write(byteText, 0, byteText.Length);
            // Writes the final padded block, so the output is a multiple of 16 bytes; a 5-byte
            // input gives 16 bytes, which is 24 Base64 characters.
            cryptoStream.FlushFinalBlock();
            
            byte[] cipherTextBytes = memoryStream.ToArray();
            memoryStream.Close();
            cryptoStream.Close();
            
            return Convert.ToBase64String(cipherTextBytes);
        }

        /// <summary>
        /// Decrypts text from encryptString().
        /// </summary>
        /// <param name="inputText">Cipher text from encryptString().</param>
        /// <param name="passPhrase">Password to decrypt string. Must match encryptString()'s password.</param>
        /// <returns></returns>
        public static string decryptString(string inputText, string passPhrase)
        {
            // This reads the IV as ASCII, while encryptString uses UTF-8; for this all-ASCII
            // constant both give the same 16 bytes.
            byte[] byteIV = System.Text.Encoding.ASCII.GetBytes(IV);
            // Input that is not valid Base64 throws FormatException here.
            byte[] byteCipherText = Convert.FromBase64String(inputText);
            byte[] byteKey = new PasswordDeriveBytes(passPhrase, null).GetBytes(keySize / 8);
            RijndaelManaged rijndaelManaged = new RijndaelManaged() { Mode = CipherMode.CBC };
            ICryptoTransform decryptor = rijndaelManaged.CreateDecryptor(byteKey, byteIV);
            MemoryStream memoryStream = new MemoryStream(byteCipherText);
            CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
            // The plaintext is never longer than the ciphertext, so this buffer is large enough;
            // bytesRead then trims the unused tail.
            byte[] byteText = new byte[byteCipherText.Length];
            int bytesRead = cryptoStream.Read(byteText, 0, byteText.Length);
            
            memoryStream.Close();
            cryptoStream.Close();
            
            return Encoding.UTF8.GetString(byteText, 0, bytesRead);
        }
    }
}
