/*
 * Opens one RabbitMQ connection from the injected configuration and exposes a single channel on it
 * as Client, which the publish/subscribe code takes and shares. The connection is built in the
 * constructor with automatic and topology recovery, retrying the network every 10 seconds.
 * Shutdown events are only logged. Dispose closes and then disposes the connection.
 */
using System;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Serilog;
using MessageBusClient;

namespace TerminalService.Sdk.RabbitMQ
{
    internal class BusRabbitMQ : IBusRabbitMQ, IDisposable
    {
        private readonly IConnection _connection;
        private readonly ILogger _logger;
        private readonly IConfigurationService _configuration;

        /// <summary>
        /// Reflects the connection's open state, so it reads false after Dispose has closed the
        /// connection.
        /// </summary>
        public bool IsConnected => _connection?.IsOpen ?? false;

        public BusRabbitMQ(ILogger logger, IConfigurationService configuration)
        {
            _logger = logger;
            _configuration = configuration;
            // CreateConnection throws if the broker cannot be reached, so constructing the bus
            // fails at once; the recovery settings only take effect once a connection has been
            // established.
            _connection = new ConnectionFactory
            {
                HostName = _configuration.Host,
                Port = _configuration.Port,
                UserName = _configuration.UserName,
                Password = _configuration.Password,
                VirtualHost = _configuration.VHost,
                ClientProvidedName = _configuration.ClientName,
                AutomaticRecoveryEnabled = true,
                TopologyRecoveryEnabled = true,
                NetworkRecoveryInterval = TimeSpan.FromSeconds(10)
            }.CreateConnection();

            // The single channel created here is what every PubSubRabbitMQ built from this bus
            // uses.
            Client = _connection.CreateModel();

            _connection.ConnectionShutdown += OnConnectionShutdown;

            _logger?.Debug("Create Client to RabbitMQ [{0}:{1}], connection is open - {2}", _configuration.Host,
                _configuration.Port, IsConnected);
        }

        public IModel Client { get; internal set; }

        public void Dispose()
        {
            _connection.Close();
            _connection.Dispose();
        }

        private void OnConnectionShutdown(object sender, ShutdownEventArgs args)
        {
            try
            {
                _logger?.Debug("Connection shutdown to RabbitMQ [{0}:{1}], connection is open - {2}",
                    _configuration.Host,
                    _configuration.Port, IsConnected);
            }
            catch (Exception ex)
            {
                // Catching here keeps a logging failure from escaping into the client library's
                // event dispatch.
                _logger.Error(ex, ex.Message);
            }
        }
    }
}
