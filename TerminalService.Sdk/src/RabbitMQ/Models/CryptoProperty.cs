/*
 * Immutable holder for an encryption type plus its key and IV, kept as strings. All three are set
 * only through the constructor, which accepts them without checks.
 */
using TerminalService.Sdk.RabbitMQ.Enums;

namespace TerminalService.Sdk.RabbitMQ.Models
{
    public class CryptoProperty
    {
        public CryptoProperty(CryptoType type, string key, string iv)
        {
            Type = type;
            Key = key;
            Iv = iv;
        }
        
        public string Key { get; }

        public string Iv { get; }

        /// <summary>
        /// Тип шифрования
        /// </summary>
        public CryptoType Type { get; }
    }
}
