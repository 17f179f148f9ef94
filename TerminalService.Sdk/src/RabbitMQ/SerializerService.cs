/*
 * Converts message bodies between objects and bytes. Serialize writes JSON, or a string unchanged,
 * as UTF-8 and encrypts it when the configuration asks for it. GetData, also reached through
 * Deserialize, reverses these steps. Both directions read UseCryptoMessage and the CryptoProperty
 * key and IV from the injected configuration at call time, so sender and receiver must agree on
 * those settings.
 */
using System;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Text;
using MessageBusClient;
using Newtonsoft.Json;
using Serilog;
using TerminalService.Sdk.Enums;
using TerminalService.Sdk.Models;
using TerminalService.Sdk.RabbitMQ.Extension;
using TerminalService.Sdk.RabbitMQ.Models;

namespace TerminalService.Sdk.RabbitMQ
{
    internal class SerializerService : ISerializerService
    {
        private readonly ILogger _logger;
        private readonly MessageBusClient.IConfigurationService _configuration;

        public SerializerService(ILogger logger, MessageBusClient.IConfigurationService configuration)
        {
            _logger = logger;
            _configuration = configuration;
        }
        
        public T Deserialize<T>(byte[] data)
        {
            return GetData<T>(data);
        }

        /// <summary>
        /// A string goes as it is, as GetData reads it. With UseCryptoMessage the bytes are
        /// encrypted with the CryptoProperty key and IV.
        /// </summary>
        public byte[] Serialize<T>(T data)
        {
            var json = data as string ?? JsonConvert.SerializeObject(data);
            var bytes = Encoding.UTF8.GetBytes(json);
            return _configuration.UseCryptoMessage ? bytes.Encrypt(Key, Iv) : bytes;
        }

        /// <summary>
        /// Key and Iv are rebuilt from the configuration strings on every access. Their UTF-8 byte
        /// lengths must suit AES: 16, 24 or 32 bytes for the key and 16 for the IV.
        /// </summary>
        private byte[] Key => Encoding.UTF8.GetBytes(_configuration.CryptoProperty.Key);

        private byte[] Iv => Encoding.UTF8.GetBytes(_configuration.CryptoProperty.Iv);

        public T GetData<T>(byte[] data)
        {
            try
            {
                if (data == null || data.Length == 0)
                    throw new SerializationException("Не возможно преобразовать данные");
                
                // Decrypted data keeps the zero padding of its last block, which is dropped.
                var json = _configuration.UseCryptoMessage
                    ? Encoding.UTF8.GetString(data.Decrypt(Key, Iv)).TrimEnd('\0')
                    : Encoding.UTF8.GetString(data);

                // For string targets the text is returned directly. Plain text that is not a
                // quoted JSON string would fail JSON deserialization.
                if (typeof(T) == typeof(string))
                {
                    return (T)Convert.ChangeType(json, typeof(string));
                }
                
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception ex)
            {
                // Unlike ByteExtension.GetData, failures here are logged and rethrown, and empty
                // input throws as well.
                _logger.Error(ex, ex.Message);
                throw;
            }
        }
    }
}
