/*
 * Publishes typed messages and subscribes handlers over the single channel taken from the bus.
 * Both paths check that the channel is open and run the caller's action on a fresh property
 * object. They take the exchange name from that object or from the message type, and declare the
 * exchange, by default as a durable topic exchange that is not auto-deleted. Publish builds the
 * AMQP properties and serializes the message while holding a lock on the channel. Subscribe
 * declares a durable queue, binds it, and attaches an auto-acknowledging consumer that
 * deserializes each body and hands it to the callback.
 */
using MessageBusClient;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Client.Exceptions;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TerminalService.Sdk.RabbitMQ.Models;

namespace TerminalService.Sdk.RabbitMQ
{
    internal class PubSubRabbitMQ : IPubSub
    {
        private readonly ILogger _logger;
        private readonly ISerializerService _serializerService;
        private readonly IModel _client;
        private readonly IConfigurationService _configuration;

        public PubSubRabbitMQ(ILogger logger,
            IBusRabbitMQ bus,
            ISerializerService serializerService,
            IConfigurationService configurationService)
        {
            _logger = logger;
            _client = bus.Client;
            _serializerService = serializerService;
            _configuration = configurationService;
        }

        /// <summary>
        /// For T of string and no name, this returns "String"; an empty name falls back to the type
        /// name in the same way.
        /// </summary>
        private static string GetExchangeName<T>(string exchangeName = null)
        {
            if (!string.IsNullOrEmpty(exchangeName))
                return exchangeName;

            return typeof(T).Name;
        }

        private void ExchangeDeclare(ExchangeDeclareConfig config)
        {
            // Redeclaring an existing exchange with the same settings has no effect in AMQP, so
            // declaring it on every publish is harmless.
            _client.ExchangeDeclare(config.Name, config.Type.ToString(), config.AsDurable, config.AsAutoDelete);
        }

        private IBasicProperties GetProperties<T>(IDictionary<string, object> headers)
        {
            var properties = _client.CreateBasicProperties();
            properties.AppId = _configuration.ApplicationId ?? string.Empty;
            // Each message gets a fresh id from SnowflakeId.Default().
            properties.MessageId = SnowflakeId.Default().NextId().ToString();
            properties.Headers = new Dictionary<string, object>
            {
                { "Content-type", typeof(T).Name }
            };
            // Caller headers are added after the Content-type entry; Dictionary.Add throws on a
            // duplicate key, so a caller header named "Content-type" makes Publish throw.
            if (headers != null)
                foreach (var header in headers)
                    properties.Headers.Add(header);

            // The timestamp is in whole seconds since the Unix epoch.
            properties.Timestamp = new AmqpTimestamp(DateTimeOffset.Now.ToUnixTimeSeconds());
            properties.ContentType = typeof(T).Name;

            return properties;
        }

        public void Publish<T>(Action<PublishProperty> property, T message, IDictionary<string, object> headers = null)
        {
            // A closed channel fails here, before anything is declared or serialized.
            if (!_client.IsOpen) throw new ChannelErrorException(_client.ChannelNumber);

            var properties = new PublishProperty();
            property(properties);

            var exchange = GetExchangeName<T>(properties.Exchange?.Name);

            // The channel is shared by every client of the bus and is not thread-safe, so it is
            // used by one thread at a time.
            lock (_client)
            {
                // A caller-supplied exchange config is declared exactly as given; otherwise a
                // durable topic exchange named by GetExchangeName is declared.
                ExchangeDeclare(properties.Exchange ??
                                new ExchangeDeclareConfig(exchange, Enums.ExchangeType.topic, true, false));

                var basicProperties = GetProperties<T>(headers);
                var bodyData = _serializerService.Serialize(message);

                _client.BasicPublish(exchange, properties.RouteKey, basicProperties, bodyData);
            }
        }

        /// <summary>
        /// Runs the synchronous Publish on the thread pool; the token only prevents the work from
        /// starting if it is cancelled before the task runs.
        /// </summary>
        public async Task PublishAsync<T>(Action<PublishProperty> property, T message,
            IDictionary<string, object> headers = null, System.Threading.CancellationToken token = default)
            => await Task.Run(() => Publish(property, message, headers), token);

        public void Subscribe<T>(Action<SubscribeProperty> property, Action<IMessage<T>> onMessage)
        {
            if (!_client.IsOpen) throw new ChannelErrorException(_client.ChannelNumber);

            var properties = new SubscribeProperty();
            property(properties);

            var exchange = GetExchangeName<T>(properties.Exchange?.Name);

            ExchangeDeclare(properties.Exchange ??
                            new ExchangeDeclareConfig(exchange, Enums.ExchangeType.topic, true, false));

            // The queue is always declared durable; exclusivity and auto-delete come from the
            // caller.
            var queue = _client.QueueDeclare(
                properties.Queue,
                true,
                properties.Exclusive,
                properties.AutoDelete);

            // Without a RouteKey the queue name is used as the binding key, so a queue "abc" is
            // bound with key "abc".
            _client.QueueBind(queue.QueueName, exchange, properties.RouteKey ?? queue.QueueName);

            var consumer = new EventingBasicConsumer(_client);

            consumer.Received += (sender, eventArgs) =>
            {
                var message = _serializerService.Deserialize<T>(eventArgs.Body.ToArray());

                _logger?.Debug(
                    $"[{eventArgs.BasicProperties.MessageId}] Receive message: \r\nExchange: [{eventArgs.Exchange}]\r\nQueue: [{queue.QueueName}]\r\nRouteKey: [{eventArgs.RoutingKey}]\r\n" +
                    $@"Body: {message}");

                onMessage(new Message<T>(eventArgs.BasicProperties, message));
            };

            // With autoAck true the broker treats each message as acknowledged on delivery, so a
            // message whose handler throws is not redelivered.
            _client.BasicConsume(queue.QueueName, true, consumer);
        }
    }
}
