/*
 * Registers the HTTP client pieces with Autofac. The options set on the module become singletons,
 * read when they are first resolved. The factory resolves clients from the scope it captures. Each
 * lifetime scope gets its own pooled client and its own serializer.
 */
using Autofac;
using Autofac.Pooling;
using Clients.General.HttpClient.DelegatingHandlers;
using Clients.General.HttpClient.Interfaces;
using Clients.General.HttpClient.Models.Configurations;


namespace Clients.General.HttpClient.DI
{
    public class AutofacHttpClientModule : Module
    {
        public HttpClientOptions HttpClientOptions { get; set; }
        public JsonConvertOptions JsonConvertOptions { get; set; }

        protected override void Load(ContainerBuilder builder)
        {
            builder
                .Register<HttpClientOptions>(_ => HttpClientOptions)
                .SingleInstance();
            // When no JSON options were set, output is unindented and null members are dropped.
            builder
                .Register<JsonConvertOptions>(_ => JsonConvertOptions ?? new JsonConvertOptions() 
                {
                    Formatting = Newtonsoft.Json.Formatting.None,
                    NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                })
                .SingleInstance();
            // The factory is a singleton holding the root scope, so the default client lives as
            // long as the container; a client with options of its own gets a new scope.
            builder
                .Register(ctx => new HttpClientFabric(ctx.Resolve<ILifetimeScope>()))
                .SingleInstance();

            // A pooled registration gives one instance per lifetime scope, taken from a shared
            // pool and returned to it when that scope ends.
            builder
                .RegisterType<GenericHttpClient>()
                .As<IGenericHttpClient>()
                .PooledInstancePerLifetimeScope();

            builder
                .RegisterType<SerializeService>()
                .As<ISerializeService>()
                .InstancePerLifetimeScope();

            builder
                .RegisterType<LoggerMessageHandler>()
                .AsSelf();
        }
    }
}
