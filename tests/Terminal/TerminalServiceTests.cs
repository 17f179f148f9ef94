/*
 * Drives the terminal service end to end, with one TerminalHost per test that each using disposes
 * at the end. Tests register their subscriptions before connecting, then connect plainly or with
 * MQ. Results are checked on the server side through host.Terminal() and StandIn.SendAsync, and
 * also in what the handlers received. Bus messages go out through host.Publish and are handled
 * asynchronously, so those tests poll with StandIn.Eventually instead of asserting at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Autofac;
using Newtonsoft.Json.Linq;
using TerminalService.Sdk.Enums;
using TerminalService.Sdk.Helpers;
using TerminalService.Sdk.Interfaces;
using TerminalService.Sdk.Models.Terminals;
using Xunit;

namespace Tests.Terminal
{
    public class TerminalServiceTests
    {
        [Fact]
        public void SetUpResolvesTheServices()
        {
            using var host = new TerminalHost();
            // Assert.Same checks reference equality, so the Service property must be the very
            // instance the container resolves, not an equal copy.
            Assert.Same(host.Service, host.Container.Resolve<ITerminalService>());
            Assert.NotNull(host.Service.Client);
            Assert.NotNull(host.Container.Resolve<IDeviceService>());
            Assert.NotNull(host.Container.Resolve<IFileSystemService>());
            Assert.NotNull(host.Container.Resolve<ILocationClient>());
        }

        [Fact]
        public async Task ConnectSendsAttributesAndHandsOnNumberAndConfiguration()
        {
            using var host = new TerminalHost(conf =>
            {
                conf.UseDefaultAttributes = true;
                conf.Attributes = new Dictionary<string, object> { { "Shop", 7 } };
            });
            // Puts a config for the component key on the server before connecting, so ConnectAsync
            // must fetch it and hand it to both subscribers registered below.
            await StandIn.SendAsync(HttpMethod.Put, $"/api/v1/terminals/{host.DeviceGuid}/configs",
                new[] { new { key = TerminalHost.ComponentKey, data = new { Name = "front", Volume = 3 } } });
            Settings received = null;
            var current = new Settings();
            host.Service.SubscribeUpdateConfiguration<Settings>(c => received = c);
            host.Service.SubscribeUpdateConfigurationValue(() => current, c => { });

            var connect = await host.Service.ConnectAsync();

            var attributes = (await host.Terminal())["attributes"];
            Assert.Equal(host.DeviceGuid.ToString(), (string)attributes["Device.DeviceGuid"]);
            Assert.Equal("7", (string)attributes["Shop"]);
            Assert.Equal(host.Container.Resolve<IDeviceService>().TryGetMacAddress(), (string)attributes["Device.MacAddress"]);
            Assert.True(connect.Number > 0);
            // The number handed back by connect must also be readable from the host cache through
            // TerminalInfoHelper.
            Assert.Equal(connect.Number, TerminalInfoHelper.GetTerminalNumber(host.Cache, host.Log.Logger()));
            Assert.Equal("front", received.Name);
            Assert.Equal(3, current.Volume);
            // A second ConnectAsync on the same host must return the same result object, not
            // connect again.
            Assert.Same(connect, await host.Service.ConnectAsync());

            // This host has no configuration lambda, so default attributes stay off; the test
            // expects a higher terminal number and no MAC address attribute.
            using var plain = new TerminalHost();
            var second = await plain.Service.ConnectAsync();
            Assert.True(second.Number > connect.Number);
            Assert.Null((await plain.Terminal())["attributes"]["Device.MacAddress"]);
        }

        [Fact]
        public async Task ConnectWithMqAnswersPingAndRunsInProcessTasks()
        {
            using var host = new TerminalHost();
            var ping = await host.CreateTask("ping", null);
            var work = await host.CreateTask("work", new Note { Text = "hi" });
            // With the 1100 ms delay below, the short relative expiration has passed by connect
            // time, so this task is expected to end as Failed and never reach the handler.
            var expired = await host.CreateTask("work", new Note { Text = "late" }, relativeExpiration: 1);
            await Task.Delay(1100);
            var received = new ConcurrentQueue<TerminalTask<Note>>();
            // Only "work" gets a subscriber, yet the ping task is still expected to reach Success.
            host.Service.SubscribeTaskCreated<Note>("work", received.Enqueue);

            await host.Service.ConnectWithMqAsync();

            Assert.True(received.TryDequeue(out var task));
            Assert.Equal(work, task.Id);
            Assert.Equal("hi", task.Payload.Text);
            // The queue must now be empty, which shows the expired work task was not delivered.
            Assert.Empty(received);
            Assert.Equal("Success", await TerminalHost.TaskStatus(ping));
            Assert.Equal("Failed", await TerminalHost.TaskStatus(expired));

            // After connecting, a ping sent over the bus instead of created on the server must
            // also be answered.
            var busPing = TerminalHost.NewTask("ping");
            host.Publish("create_task", busPing);
            Assert.True(await StandIn.Eventually(async () => await TerminalHost.TaskStatus(((dynamic)busPing).id) == "Success"));
        }

        [Fact]
        public async Task BusTasksReachTheirHandlerOnceAndFailuresAreReported()
        {
            using var host = new TerminalHost();
            var received = new ConcurrentQueue<Guid>();
            host.Service.SubscribeTaskCreated<Note>("work", task =>
            {
                received.Enqueue(task.Id);
                // The handler reports completion itself, and Wait blocks because the callback is a
                // synchronous delegate.
                host.Service.TaskCompleteAsync(task.Id, TerminalTaskStatus.Success, new { Done = task.Payload.Text }).Wait();
            });
            // The exception message "broken" is expected to end up in the failed task's result.
            host.Service.SubscribeTaskCreated<Note>("fail", _ => throw new InvalidOperationException("broken"));
            await host.Service.ConnectWithMqAsync();

            dynamic work = TerminalHost.NewTask("work", new Note { Text = "hi" });
            // The expiration lies two hours in the past, so this task must be reported Failed
            // without calling the handler.
            dynamic expired = TerminalHost.NewTask("work", new Note(), DateTimeOffset.UtcNow.AddHours(-2));
            dynamic failing = TerminalHost.NewTask("fail", new Note());
            // A message that is not JSON is published first; the later messages must still be
            // processed.
            host.Publish("not json");
            foreach (var message in new[] { work, work, expired, failing })
                host.Publish("create_task", message);

            Assert.True(await StandIn.Eventually(async () => await TerminalHost.TaskStatus(failing.id) == "Failed"));
            Assert.Equal("Success", await TerminalHost.TaskStatus(work.id));
            Assert.Equal("Failed", await TerminalHost.TaskStatus(expired.id));
            var failed = await StandIn.SendAsync(HttpMethod.Get, $"/api/v1/tasks/{failing.id}");
            Assert.Contains("broken", (string)failed["result"]);
            Assert.Equal(new[] { (Guid)work.id }, received);
        }

        [Fact]
        public async Task TaskReportCarriesStatusResultAndFile()
        {
            using var host = new TerminalHost();
            var file = Path.GetTempFileName();
            // Writes 1234 zero bytes, so the reported file_size can be checked exactly.
            File.WriteAllBytes(file, new byte[1234]);
            var id = Guid.NewGuid();

            // Missing is null, and the expected result "{\"Count\":2}" shows that null properties
            // are left out of the serialized result.
            await host.Service.TaskCompleteAsync(id, TerminalTaskStatus.Success, new { Count = 2, Missing = (string)null }, file);
            // Updating with no result and no file leaves the stored result as "{}" and no
            // file_name.
            await host.Service.Client.TryUpdateTaskAsync(Guid.Empty, TerminalTaskStatus.Failed);

            var task = await StandIn.SendAsync(HttpMethod.Get, $"/api/v1/tasks/{id}");
            Assert.Equal("Success", (string)task["status"]);
            Assert.Equal("{\"Count\":2}", (string)task["result"]);
            Assert.Equal(Path.GetFileName(file), (string)task["file_name"]);
            Assert.Equal(1234, (int)task["file_size"]);
            var bare = await StandIn.SendAsync(HttpMethod.Get, $"/api/v1/tasks/{Guid.Empty}");
            Assert.Equal("{}", (string)bare["result"]);
            Assert.Null(bare["file_name"]);
        }

        [Fact]
        public async Task UpdateConfigMessagesReachAllConfigurationSubscribers()
        {
            using var host = new TerminalHost();
            var current = new Settings { Name = "old", Volume = 1 };
            Settings whole = null, merged = null, valued = null;
            host.Service.SubscribeUpdateConfiguration<Settings>(c => whole = c);
            // The getter overload merges into the existing object, so merged must be current
            // itself, with its Name overwritten in place.
            host.Service.SubscribeUpdateConfiguration(() => current, c => merged = c);
            // The getter returns a fresh object named "own", but the message data is applied to
            // it, so Volume 9 arrives.
            host.Service.SubscribeUpdateConfigurationValue(() => new Settings { Name = "own" }, c => valued = c);
            await host.Service.ConnectWithMqAsync();

            host.Publish("update_config", new { key = TerminalHost.ComponentKey, data = new { Name = "new", Volume = 9 } });
            Assert.True(await StandIn.Eventually(() => whole != null && merged != null && valued != null));
            Assert.Equal("new", whole.Name);
            Assert.Same(current, merged);
            Assert.Equal("new", current.Name);
            Assert.Equal(9, valued.Volume);

            // The null-conditional chain keeps the poll from throwing while the terminal or its
            // component config is not yet present.
            host.Publish("update_config", new { key = TerminalHost.ComponentKey, data = new { } });
            Assert.True(await StandIn.Eventually(async () =>
                (string)(await host.Terminal())?["configs"]?[TerminalHost.ComponentKey]?["data"]?["Name"] == "new"));
        }

        [Fact]
        public async Task UpdateConfigSendsTheConfiguration()
        {
            using var host = new TerminalHost();
            await host.Service.UpdateConfigAsync(new Settings { Name = "sent", Volume = 4 });
            var config = (await host.Terminal())["configs"][TerminalHost.ComponentKey];
            // Comparing JTokens requires the stored data to match Settings serialized by
            // JToken.FromObject, value for value.
            Assert.Equal(JToken.FromObject(new Settings { Name = "sent", Volume = 4 }), config["data"]);
        }

        [Fact]
        public async Task UpdateAttributesSendsTheAttributes()
        {
            using var host = new TerminalHost();
            await host.Service.UpdateAttributesAsync(new List<KeyValuePair<string, string>> { new("Color", "red") });
            Assert.Equal("red", (string)(await host.Terminal())["attributes"]["Color"]);
        }
    }
}
