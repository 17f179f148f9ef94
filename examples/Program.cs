// A terminal plug-in as a user of the libraries writes it: connects to the terminal server,
// takes tasks, follows its configuration, keeps a payload and prints its location.
// Arguments: the server's address, the device id, and how many seconds to wait for tasks.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autofac;
using Clients.Keycloak;
using Clients.Payload.Client;
using Clients.Payload.Models;
using LazyCache;
using Serilog;
using TerminalService.Sdk.Enums;
using TerminalService.Sdk.Extensions;
using TerminalService.Sdk.Helpers;
using TerminalService.Sdk.Interfaces;

namespace Example
{
    /// <summary>
    /// Configuration shape sent with UpdateConfigAsync and read back by
    /// SubscribeUpdateConfiguration. Its initializers are the values used until an update arrives.
    /// </summary>
    public class PluginConfig
    {
        public string Greeting { get; set; } = "hello";
        public int Volume { get; set; } = 5;
    }

    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // The default address uses port 5341, the port the TerminalServer program listens on
            // when no port setting is given.
            var server = args.Length > 0 ? args[0] : "http://127.0.0.1:5341";
            // Guid.Parse and int.Parse throw on malformed arguments, which ends the program before
            // anything connects.
            var deviceGuid = args.Length > 1 ? Guid.Parse(args[1]) : Guid.NewGuid();
            var waitSeconds = args.Length > 2 ? int.Parse(args[2]) : 10;

            var logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
            var builder = new ContainerBuilder();
            builder.RegisterInstance(logger).As<ILogger>();
            // This single CachingService instance is resolved again after connecting and passed to
            // TerminalInfoHelper.
            builder.RegisterInstance(new CachingService()).As<IAppCache>();
            // SingleInstance gives one KeycloakAuthClient per container, so every consumer gets
            // the same token.
            builder.RegisterType<KeycloakAuthClient>().As<IKeycloakAuthClient>().SingleInstance();
            builder.AddTerminalService(conf =>
            {
                conf.Server = server;
                conf.DeviceGuid = deviceGuid;
                conf.ComponentKey = "example";
                conf.UseDefaultAttributes = true;
                conf.Attributes = new Dictionary<string, object> { { "Example.Version", "1.0" } };
            });
            using var container = builder.Build();
            var terminal = container.Resolve<ITerminalService>();

            var config = new PluginConfig();
            // The handler is synchronous, so it blocks on the completion report and prints
            // "reported done" only after the report finishes.
            terminal.SubscribeTaskCreated<Dictionary<string, object>>("say", task =>
            {
                Console.WriteLine($"Task {task.Id}: say {string.Join(", ", task.Payload)}");
                terminal.TaskCompleteAsync(task.Id, TerminalTaskStatus.Success, new { Said = task.Payload }).Wait();
                Console.WriteLine($"Task {task.Id} reported done");
            });
            terminal.SubscribeUpdateConfiguration<PluginConfig>(() => config, updated =>
                Console.WriteLine($"Configuration: greeting {updated.Greeting}, volume {updated.Volume}"));

            // Connecting comes before reading the terminal number, which is looked up in the cache
            // after the connection.
            await terminal.ConnectWithMqAsync();
            var cache = container.Resolve<IAppCache>();
            Console.WriteLine($"Connected as terminal number {TerminalInfoHelper.GetTerminalNumber(cache, logger)}");

            // The "o" format writes the start time as round-trip ISO 8601 text.
            await terminal.UpdateAttributesAsync(new List<KeyValuePair<string, string>> { new("Example.Started", DateTime.UtcNow.ToString("o")) });
            await terminal.UpdateConfigAsync(config);
            Console.WriteLine("Attributes and configuration sent");

            var payloads = new PayloadClient(container.Resolve<IKeycloakAuthClient>(), new PayloadClientOptions { Server = server }, logger);
            // The key includes the device id, so each device keeps its own payload entry, which
            // expires after 60 seconds.
            await payloads.SetInfoAsync($"example-{deviceGuid}", new SetPayloadModel { Expiration = 60, Payload = new { Greeting = config.Greeting } });
            var payload = await payloads.GetInfoAsync($"example-{deviceGuid}");
            // Null-conditional reads cover a payload that is missing or already expired.
            Console.WriteLine($"Payload read back: {payload?.Payload} ({payload?.SecondsLeft} s left)");

            var location = await container.Resolve<ILocationClient>().GetLocationAsync();
            Console.WriteLine($"Location: {location.Status} {location.City}, {location.Country} ({location.Lat:F4}, {location.Lon:F4})");

            Console.WriteLine($"Waiting {waitSeconds} s for tasks from the bus");
            // Keeps the process alive so the subscriptions above can receive tasks. The container
            // is disposed when Main returns.
            await Task.Delay(TimeSpan.FromSeconds(waitSeconds));
            Console.WriteLine("Done");
        }
    }
}
