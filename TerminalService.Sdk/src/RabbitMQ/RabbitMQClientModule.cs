/*
 * Autofac module that registers the RabbitMQ client pieces. The factory and the bus are single
 * instances, while the configuration, serializer and pub/sub client are created on each resolve.
 * The stored configuration action is run again each time a ConfigurationService is built.
 */
using Autofac;
using MessageBusClient;
using RabbitMQ.Client;
using Serilog;
using System;

namespace TerminalService.Sdk.RabbitMQ
{
    public class RabbitMQClientModule : Autofac.Module
    {
        private Action<Models.Configuration> Configuration { get; }

        public RabbitMQClientModule(Action<Models.Configuration> configuration)
        {
            Configuration = configuration;
            var conf = new Models.Configuration();
            configuration(conf);
            // The action is run once here to reject a setup that enables crypto messages without a
            // CryptoProperty, failing at module construction rather than at first use.
            if (conf != null && conf.UseCryptoMessage && conf.CryptoProperty == null)
                throw new NullReferenceException("Not cryptographic property was passed");
        }

        public RabbitMQClientModule()
        {
            // The no-op action leaves every setting at its default, so the port becomes 5672.
            Configuration = cfg => { };
        }

        protected override void Load(ContainerBuilder builder)
        {
            builder.Register(ctx => new RabbitMqFabric(ctx.Resolve<ILifetimeScope>()))
                .SingleInstance();

            builder.Register(ctx => new ConfigurationService(Configuration))
                .As<IConfigurationService>();

            builder.RegisterType<SerializerService>()
                .As<ISerializerService>();

            // One bus per container means one connection and one shared channel; the bus connects
            // when it is first resolved.
            builder.RegisterType<BusRabbitMQ>()
                .As<IBusRabbitMQ>()
                .SingleInstance();

            builder.RegisterType<PubSubRabbitMQ>()
                .As<IPubSub>();
        }
    }
}
