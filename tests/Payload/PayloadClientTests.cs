/*
 * Tests PayloadClient against the server StandIn starts. A payload saved under a new key reads
 * back with its fields and remaining lifetime, and a missing key reads as null. A save to an
 * address with no listener returns null instead of throwing.
 */
using System;
using System.Threading.Tasks;
using Clients.Keycloak;
using Clients.Payload.Client;
using Clients.Payload.Models;
using Xunit;

namespace Tests.Payload
{
    public class PayloadClientTests
    {
        private readonly PayloadClient _client = new PayloadClient(new KeycloakAuthClient(),
            new PayloadClientOptions { Server = StandIn.Url }, new LogSink().Logger());

        [Fact]
        public async Task SavedPayloadIsReadBack()
        {
            var key = Guid.NewGuid().ToString();
            // The payload is saved with a 60-second expiration. The SecondsLeft range of 55 to 60
            // leaves room for the time between save and read.
            var saved = await _client.SetInfoAsync(key, new SetPayloadModel { Expiration = 60, Payload = new { Name = "box", Count = 3 } });
            Assert.Equal(3, (int)saved.Count);

            var read = await _client.GetInfoAsync(key);
            Assert.Equal("box", (string)read.Payload["Name"]);
            Assert.InRange(read.SecondsLeft, 55, 60);
        }

        [Fact]
        public async Task MissingPayloadGivesNull()
        {
            Assert.Null(await _client.GetInfoAsync(Guid.NewGuid().ToString()));
            Assert.Null(await new PayloadClient(new KeycloakAuthClient(), new PayloadClientOptions { Server = "http://127.0.0.1:1" },
                new LogSink().Logger()).SetInfoAsync("key", new SetPayloadModel()));
        }
    }
}
