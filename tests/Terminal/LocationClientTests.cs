/*
 * Tests LocationClient against the server StandIn starts, routing its request there through
 * http_proxy. Each test gives the client a cache of its own. A successful result is cached: a
 * later call through a proxy with no listener still returns the same object. A failed lookup gives
 * a location with null Status, and a later call through the working proxy succeeds.
 */
using System.Threading.Tasks;
using LazyCache;
using TerminalService.Sdk.Clients;
using Xunit;

namespace Tests.Terminal
{
    public class LocationClientTests
    {
        /// <summary>
        /// Points the HTTP proxy at the given address while the call runs, as run.sh does for a
        /// plug-in; Mono's handler reads http_proxy when it is made.
        /// </summary>
        private static async Task<T> ThroughProxy<T>(string proxy, System.Func<Task<T>> call)
        {
            System.Environment.SetEnvironmentVariable("http_proxy", proxy);
            // The finally clears the variable even when the call throws, so later calls are not
            // routed through it.
            try { return await call(); }
            finally { System.Environment.SetEnvironmentVariable("http_proxy", null); }
        }

        [Fact]
        public async Task LocationIsReadThenServedFromTheCache()
        {
            var client = new LocationClient(new LogSink().Logger(), StandIn.NewCache());
            var location = await ThroughProxy(StandIn.Url, client.GetLocationAsync);
            Assert.Equal("success", location.Status);
            // City and latitude come from the location arguments StandIn starts the server with.
            Assert.Equal("Springfield", location.City);
            Assert.Equal("127.0.0.1", location.Query);
            Assert.InRange(location.Lat, 52.49, 52.51);

            // No one listens on the free port, so any network call would fail. The same object
            // coming back shows it was read from the cache.
            Assert.Same(location, await ThroughProxy($"http://127.0.0.1:{TestHttpServer.FreePort()}", client.GetLocationAsync));
        }

        [Fact]
        public async Task UnreachableServiceGivesAnEmptyLocation()
        {
            var client = new LocationClient(new LogSink().Logger(), StandIn.NewCache());
            var location = await ThroughProxy($"http://127.0.0.1:{TestHttpServer.FreePort()}", client.GetLocationAsync);
            // The failed result is not kept, as the successful call that follows shows.
            Assert.Null(location.Status);
            await Task.Delay(50);
            Assert.Equal("success", (await ThroughProxy(StandIn.Url, client.GetLocationAsync)).Status);
        }
    }
}
