/*
 * Note and Settings are plain types for the bus and rule tests. TerminalHost builds a container
 * with a logger feeding its LogSink, a cache of its own and a Keycloak client. It also adds a
 * terminal service aimed at the StandIn server, with a new DeviceGuid and ComponentKey, and a
 * test's configure action runs after these defaults. Its helpers publish to the terminal's queue
 * and create tasks through the server's REST endpoints. Other helpers read the terminal record and
 * task status back from those endpoints, and Dispose disposes the container.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Autofac;
using Clients.Keycloak;
using LazyCache;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using TerminalService.Sdk.Extensions;
using TerminalService.Sdk.Interfaces;
using TerminalService.Sdk.RabbitMQ;

namespace Tests.Terminal
{
    public class Note
    {
        public string Text { get; set; }
    }

    public class Settings
    {
        public string Name { get; set; }
        public int Volume { get; set; }
    }

    /// <summary>
    /// A terminal plug-in's container, built as the example builds it, for a new device that talks
    /// to the stand-in server and the RabbitMQ server on this machine.
    /// </summary>
    public sealed class TerminalHost : IDisposable
    {
        /// <summary>
        /// Joined to DeviceGuid, this forms the terminal's route key, "&lt;guid&gt;-tests".
        /// </summary>
        public const string ComponentKey = "tests";

        /// <summary>
        /// Property initializers run before the constructor body, so DeviceGuid, Cache and Log are
        /// set before they are registered here.
        /// </summary>
        public TerminalHost(Action<ITerminalServiceConfiguration> configure = null)
        {
            var builder = new ContainerBuilder();
            builder.RegisterInstance(Log.Logger()).As<ILogger>();
            builder.RegisterInstance(Cache).As<IAppCache>();
            builder.RegisterType<KeycloakAuthClient>().As<IKeycloakAuthClient>().SingleInstance();
            builder.AddTerminalService(conf =>
            {
                conf.Server = StandIn.Url;
                conf.DeviceGuid = DeviceGuid;
                conf.ComponentKey = ComponentKey;
                // The test's action runs last, so it can override any default above.
                configure?.Invoke(conf);
            });
            Container = builder.Build();
        }

        public Guid DeviceGuid { get; } = Guid.NewGuid();
        public IAppCache Cache { get; } = StandIn.NewCache();
        public LogSink Log { get; } = new LogSink();
        public IContainer Container { get; }
        public ITerminalService Service => Container.Resolve<ITerminalService>();

        /// <summary>
        /// Sets the broker on the loopback address, with guest credentials and the root vhost.
        /// </summary>
        public static void Broker(TerminalService.Sdk.RabbitMQ.Models.Configuration conf)
        {
            conf.Host = "127.0.0.1";
            conf.UserName = "guest";
            conf.Password = "guest";
            conf.VHost = "/";
        }

        /// <summary>
        /// Publishes a text to the terminal's queue through the SDK's own bus client.
        /// </summary>
        public void Publish(string body) =>
            Container.Resolve<RabbitMqFabric>().GetClient(Broker).Publish(p => p.RouteKey = $"{DeviceGuid}-{ComponentKey}", body);

        /// <summary>
        /// Wraps the method and data as a JSON object, {"method":…,"data":…}.
        /// </summary>
        public void Publish(string method, object data) => Publish(JsonConvert.SerializeObject(new { method, data }));

        /// <summary>
        /// Builds a task object with snake_case fields. createdAt defaults to the current UTC time,
        /// and relative_expiration is 60.
        /// </summary>
        public static object NewTask(string method, object payload = null, DateTimeOffset? createdAt = null) => new
        {
            id = Guid.NewGuid(),
            created_at = createdAt ?? DateTimeOffset.UtcNow,
            relative_expiration = 60,
            method,
            status = "InProcess",
            payload
        };

        /// <summary>
        /// Posts the task to this terminal's task endpoint and returns the id from the reply.
        /// </summary>
        public async Task<Guid> CreateTask(string method, object payload, int relativeExpiration = 60) =>
            (Guid)(await StandIn.SendAsync(HttpMethod.Post, $"/api/v1/terminals/{DeviceGuid}/tasks",
                new { method, payload, relative_expiration = relativeExpiration }))["id"];

        public Task<JToken> Terminal() => StandIn.SendAsync(HttpMethod.Get, $"/api/v1/terminals/{DeviceGuid}");

        /// <summary>
        /// SendAsync gives null for an empty reply, so the status is then null too.
        /// </summary>
        public static async Task<string> TaskStatus(object id) =>
            (string)(await StandIn.SendAsync(HttpMethod.Get, $"/api/v1/tasks/{id}"))?["status"];

        /// <summary>
        /// Disposing the container disposes the components it created.
        /// </summary>
        public void Dispose() => Container.Dispose();
    }
}
