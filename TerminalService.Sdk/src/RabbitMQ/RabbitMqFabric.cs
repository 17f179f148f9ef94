/*
 * Hands out IPubSub clients from the lifetime scope, either wired with the registered
 * configuration or with one built from a caller-supplied action.
 */
using System;
using Autofac;
using MessageBusClient;
using Serilog;
using TerminalService.Sdk.RabbitMQ.Models;

namespace TerminalService.Sdk.RabbitMQ
{
    public class RabbitMqFabric
    {
        private readonly ILifetimeScope _scope;

        public RabbitMqFabric(ILifetimeScope scope)
        {
            _scope = scope;
        }

        public IPubSub GetClient()
        {
            // Uses the configuration registered through RabbitMQClientModule.
            return _scope.Resolve<IPubSub>();
        }

        public IPubSub GetClient(Action<Configuration> configuration)
        {
            // Passing the parameters into Resolve overrides the registered configuration and
            // logger for this client and its serializer only.
            var configurationService = new TypedParameter(typeof(IConfigurationService), new ConfigurationService(configuration));
            // The scope's logger is passed explicitly so the bus, the serializer and the client
            // all get the same one.
            var logger = new TypedParameter(typeof(ILogger), _scope.Resolve<ILogger>());

            var bus = new TypedParameter(typeof(IBusRabbitMQ), _scope.Resolve<IBusRabbitMQ>(configurationService, logger));

            var serializer = new TypedParameter(typeof(ISerializerService), _scope.Resolve<ISerializerService>(configurationService, logger));

            // The bus and serializer resolved above are passed as typed parameters, so the pub/sub
            // client uses these instances instead of resolving its own.
            return _scope.Resolve<IPubSub>(configurationService, bus, serializer, logger);
        }
    }
}
