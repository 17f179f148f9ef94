/*
 * Broker connection settings: host, port, virtual host, credentials and client name, plus a
 * UseCryptoMessage flag and CryptoProperty.
 */
using TerminalService.Sdk.RabbitMQ.Models;



namespace MessageBusClient
{
    public interface IConfigurationService
    {
        string Host { get; }

        int Port { get; }
        string VHost { get; }

        string UserName { get; }

        string Password { get; }

        string ClientName { get; }

        bool UseCryptoMessage { get; }

        CryptoProperty CryptoProperty { get; }
        string ApplicationId { get; }
    }
}
