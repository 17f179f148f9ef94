/*
 * Tests the SDK's RabbitMQ client against the broker described by TerminalHost.Broker. One test
 * subscribes, then publishes, and expects the messages in order with rising numeric MessageIds.
 * The other shows that a client configured for AES encryption delivers decrypted bodies to its own
 * subscriber, while a plain subscriber on the same exchange sees only ciphertext.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Serilog;
using TerminalService.Sdk.RabbitMQ;
using TerminalService.Sdk.RabbitMQ.Enums;
using TerminalService.Sdk.RabbitMQ.Models;
using Xunit;

namespace Tests.Terminal
{
    public class BusTests
    {
        [Fact]
        public async Task PublishedMessagesReachSubscribersWithTheirOwnIds()
        {
            using var host = new TerminalHost();
            // GetClient with an action builds a client whose connection settings come from that
            // action.
            var bus = host.Container.Resolve<RabbitMqFabric>().GetClient(TerminalHost.Broker);
            var received = new ConcurrentQueue<IMessage<Note>>();
            // A random queue name marked AutoDelete keeps runs apart. The publishes use the queue
            // name as their route key.
            var queue = Guid.NewGuid().ToString();
            bus.Subscribe<Note>(s => { s.Queue = queue; s.AutoDelete = true; }, received.Enqueue);

            bus.Publish(p => p.RouteKey = queue, new Note { Text = "one" });
            await bus.PublishAsync(p => p.RouteKey = queue, new Note { Text = "two" });

            // Delivery happens on the broker's consumer threads, so the test polls until both
            // messages have arrived.
            Assert.True(await StandIn.Eventually(() => received.Count == 2));
            Assert.Equal(new[] { "one", "two" }, received.Select(m => m.Body.Text));
            // MessageId parses as a number, and the second publish carries a higher one than the
            // first.
            var ids = received.Select(m => long.Parse(m.Properties.MessageId)).ToArray();
            Assert.True(ids[1] > ids[0]);
        }

        [Fact]
        public async Task EncryptedBodiesRoundTripAndNeedTheirKey()
        {
            var builder = new ContainerBuilder();
            builder.RegisterInstance(new LogSink().Logger()).As<ILogger>();
            builder.RegisterModule(new RabbitMQClientModule(conf =>
            {
                TerminalHost.Broker(conf);
                conf.UseCryptoMessage = true;
                conf.CryptoProperty = new CryptoProperty(CryptoType.Aes, "0123456789abcdef", "fedcba9876543210");
            }));
            using var container = builder.Build();
            // GetClient() with no action takes the module's configuration, crypto included. The
            // other client uses only the broker settings.
            var secret = container.Resolve<RabbitMqFabric>().GetClient();
            var plain = container.Resolve<RabbitMqFabric>().GetClient(TerminalHost.Broker);
            var route = Guid.NewGuid().ToString();
            var decrypted = new ConcurrentQueue<Note>();
            var raw = new ConcurrentQueue<string>();
            secret.Subscribe<Note>(s => { s.Queue = route + "-secret"; s.RouteKey = route; s.AutoDelete = true; }, m => decrypted.Enqueue(m.Body));
            plain.Subscribe<string>(s =>
            {
                s.Queue = route + "-plain";
                s.RouteKey = route;
                s.AutoDelete = true;
                // The plain queue binds to the exchange named after Note, so it receives the same
                // publish as the secret subscriber.
                s.Exchange = new ExchangeDeclareConfig(nameof(Note));
            }, m => raw.Enqueue(m.Body));

            // The text is longer than one 16-byte AES block.
            secret.Publish(p => p.RouteKey = route, new Note { Text = "a secret text that spans blocks" });

            Assert.True(await StandIn.Eventually(() => decrypted.Count == 1 && raw.Count == 1));
            Assert.Equal("a secret text that spans blocks", decrypted.Single().Text);
            // The plain subscriber's raw text lacks the word, so the body crosses the broker
            // encrypted.
            Assert.DoesNotContain("secret", raw.Single());
            // Turning on UseCryptoMessage without a CryptoProperty throws when the module is
            // built.
            Assert.Throws<NullReferenceException>(() => new RabbitMQClientModule(conf => conf.UseCryptoMessage = true));
        }
    }
}
