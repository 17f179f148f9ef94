/*
 * Byte-array helpers for message bodies: AES encryption and decryption with a caller-given key and
 * IV, and UTF-8 JSON decoding into a typed object. Encrypt and Decrypt both stream through
 * PerformCryptography. They round-trip only with the same key, IV and zero padding.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace TerminalService.Sdk.RabbitMQ.Extension
{
    public static class ByteExtension
    {
        public static byte[] Encrypt(this byte[] data, byte[] key, byte[] iv)
        {
            using var aes = Aes.Create();
            // KeySize is set to 128 here, but assigning Key afterwards resizes it to the given
            // key's length. The key must be 16, 24 or 32 bytes and the IV 16 bytes, or the
            // assignment throws.
            aes.KeySize = 128;
            aes.BlockSize = 128;
            // Zero padding fills the last block with 0 bytes, and decryption keeps them. A 20-byte
            // input therefore comes back as 32 bytes.
            aes.Padding = PaddingMode.Zeros;
            aes.Key = key;
            aes.IV = iv;
            using ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

            return data.PerformCryptography(encryptor);
        }
        
        public static byte[] Decrypt(this byte[] data, byte[] key, byte[] iv)
        {
            using var aes = Aes.Create();
            aes.KeySize = 128;
            aes.BlockSize = 128;
            aes.Padding = PaddingMode.Zeros;
            aes.Key = key;
            aes.IV = iv;
            using ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

            return data.PerformCryptography(decryptor);
        }
        
        /// <summary>
        /// Any failure, including empty input or bad JSON, returns null instead of throwing. The
        /// SerializationException only routes empty input to that same null result.
        /// </summary>
        public static T GetData<T>(this byte[] data) where T : class
        {
            try
            {
                if (data == null || data.Length == 0)
                    throw new SerializationException("Не возможно преобразовать данные");
                
                var json = Encoding.UTF8.GetString(data);
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        private static byte[] PerformCryptography(this byte[] data, ICryptoTransform cryptoTransform)
        {
            using var ms = new MemoryStream();
            using var cryptoStream = new CryptoStream(ms, cryptoTransform, CryptoStreamMode.Write);
            cryptoStream.Write(data, 0, data.Length);
            // FlushFinalBlock writes the padded last block before the buffer is read; without it
            // the final partial block would be missing.
            cryptoStream.FlushFinalBlock();

            return ms.ToArray();
        }
    }
}
