/*
 * Runs the caller's configuration action once on a fresh Models.Configuration and copies the
 * result into read-only properties, filling in defaults where values are missing.
 */
using System;
using MessageBusClient;
using TerminalService.Sdk.RabbitMQ.Models;

namespace TerminalService.Sdk.RabbitMQ
{
    internal class ConfigurationService : IConfigurationService
    {
        public ConfigurationService(Action<Models.Configuration> configuration)
        {
            var conf = new Models.Configuration();
            // The action is invoked once per construction, so each ConfigurationService sees the
            // values the action sets at that moment.
            configuration(conf);

            Host = conf.Host;
            // An unset port falls back to 5672, the standard AMQP port.
            Port = conf.Port ?? 5672;
            VHost = conf.VHost;
            UserName = conf.UserName;
            Password = conf.Password;
            ClientName = conf.ClientName;
            UseCryptoMessage = conf.UseCryptoMessage;
            CryptoProperty = conf.CryptoProperty;
            // A missing application id becomes an empty string, so publishers never set a null
            // AppId.
            ApplicationId = conf.ApplicationId ?? string.Empty;
        }

        public string Host { get; }
        public int Port { get; }
        public string VHost { get; }
        public string UserName { get; }
        public string Password { get; }
        public string ClientName { get; }
        public bool UseCryptoMessage { get; }
        public CryptoProperty CryptoProperty { get; }
        public string ApplicationId { get; }
    }
}
