/*
 * Connection and client settings for the message broker, including whether message bodies are
 * encrypted and the CryptoProperty that holds the key and IV.
 */
namespace TerminalService.Sdk.RabbitMQ.Models
{
    public class Configuration
    {
        public Configuration()
        {
        }
        
        public string Host { set; get; }
        
        /// <summary>
        /// Port is nullable, so an unset port can be told apart from 0.
        /// </summary>
        public int? Port { set; get; }

        public string VHost { set; get; }
        
        public string UserName { set; get; }
        
        public string Password { set; get; }

        public string ClientName { set; get; }
        
        public bool UseCryptoMessage { set; get; }

        public CryptoProperty CryptoProperty { set; get; }

        public string ApplicationId { set; get; }
    }
}
