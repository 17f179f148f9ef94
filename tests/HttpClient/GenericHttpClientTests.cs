/*
 * Tests the generic HTTP client that HttpClientFabric hands out, against a local TestHttpServer.
 * The server's handler answers 500 while _failuresLeft is above zero, and otherwise echoes each
 * request back as Echo JSON. Every test gets its client from Client(), which sends log output to
 * _log and lets a test replace the fabric registration. xUnit makes a new instance for each test,
 * so each test has its own server, request counter and failure count, and Dispose stops that
 * server. The cache tests take new Guid keys, so no earlier entry can answer them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Autofac;
using Clients.General.HttpClient;
using Clients.General.HttpClient.DelegatingHandlers;
using Clients.General.HttpClient.Extensions;
using Clients.General.HttpClient.Handlers;
using Clients.General.HttpClient.Interfaces;
using Clients.General.HttpClient.Models;
using Clients.General.HttpClient.Models.Configurations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using Xunit;

namespace Tests.HttpClient
{
    public class GenericHttpClientTests : IDisposable
    {
        /// <summary>
        /// The echo JSON is parsed into this shape. Body is a JToken so any request body can be
        /// inspected, and it is null when the request carried none.
        /// </summary>
        public class Echo
        {
            public string Method { get; set; }
            public string Path { get; set; }
            public string Authorization { get; set; }
            public JToken Body { get; set; }
        }

        private readonly LogSink _log = new LogSink();
        /// <summary>
        /// The server handler reads and decrements this on every request. For example, set to 2,
        /// the first two requests get 500 and the third is echoed.
        /// </summary>
        private int _failuresLeft;
        private readonly TestHttpServer _server;

        public GenericHttpClientTests()
        {
            // Answers 500 while failures are left, else echoes the request as JSON.
            _server = new TestHttpServer((request, body) => _failuresLeft-- > 0
                ? (500, "{}")
                : (200, JsonConvert.SerializeObject(new Echo
                {
                    Method = request.HttpMethod,
                    Path = request.Url.AbsolutePath,
                    Authorization = request.Headers["Authorization"],
                    Body = string.IsNullOrEmpty(body) ? null : JToken.Parse(body)
                })));
        }

        public void Dispose() => _server.Dispose();

        /// <summary>
        /// With no setUp, the fabric is registered with BaseUrl set to the server's address. A
        /// setUp replaces that registration entirely, so it must register the fabric itself. Each
        /// call builds a new container and so a new fabric.
        /// </summary>
        private IGenericHttpClient Client(Action<ContainerBuilder> setUp = null)
        {
            var builder = new ContainerBuilder();
            builder.RegisterInstance(_log.Logger()).As<ILogger>();
            (setUp ?? (b => b.AddHttpClientFabric(conf => conf.BaseUrl = _server.Url)))(builder);
            return builder.Build().Resolve<HttpClientFabric>().Client();
        }

        /// <summary>
        /// Each call returns a new GUID, so a cache lookup under it never finds an entry left by
        /// another test or an earlier call.
        /// </summary>
        private static string Key() => Guid.NewGuid().ToString();

        [Fact]
        public async Task SetUpHandsOutClientsWithTheirOptions()
        {
            // The relative path is resolved against BaseUrl, so the server sees "/api/relative".
            var fromAction = await Client().ExecuteAsync<Echo>(new Request { Path = "api/relative" });
            Assert.Equal("/api/relative", fromAction.Body.Path);

            var builder = new ContainerBuilder();
            builder.RegisterInstance(_log.Logger()).As<ILogger>();
            // This overload registers the fabric from an options instance. Nothing listens on port
            // 1 of the loopback address, so clients built with these defaults fail.
            builder.AddHttpClientFabric(new HttpClientOptions { BaseUrl = "http://127.0.0.1:1/" });
            var fabric = builder.Build().Resolve<HttpClientFabric>();
            Assert.False((await fabric.Client().ExecuteAsync<string>(r => r.Path = "/x")).IsSuccess);
            // Options passed to Client() replace the fabric's options for that client only, so
            // this one reaches the server.
            var withOptions = fabric.Client(new HttpClientOptions { BaseUrl = _server.Url, Timeout = TimeSpan.FromSeconds(5) });
            Assert.True((await withOptions.ExecuteAsync<string>(r => r.Path = "/x")).IsSuccess);
        }

        [Fact]
        public async Task SendsMethodHeadersAndJsonBody()
        {
            var response = await Client().ExecuteAsync<Echo>(r =>
            {
                // An absolute URL in Path is used as given, even when a BaseUrl is set.
                r.Path = _server.Url + "api/items";
                r.Method = HttpMethod.Put;
                r.Headers = new Dictionary<string, object> { { "Authorization", "Bearer abc" } };
                r.ContentType = ContentType.Json;
                r.Body = new { Name = "box", Count = 2 };
            });

            Assert.True(response.IsSuccess);
            Assert.Null(response.Exception);
            Assert.NotNull(response.ExecuteTime);
            // Response headers are copied onto the response, here X-Test from the server's answer.
            Assert.Equal("yes", response.Headers["X-Test"]);
            Assert.Equal("PUT", response.Body.Method);
            Assert.Equal("/api/items", response.Body.Path);
            Assert.Equal("Bearer abc", response.Body.Authorization);
            Assert.Equal("box", (string)response.Body.Body["Name"]);

            // With T as string the raw body text comes back. A Request left at its default method
            // and content type does not send Body, so the echo holds no "Ignored".
            var text = await Client().ExecuteAsync<string>(new Request { Path = "a", Body = new { Ignored = 1 } });
            Assert.StartsWith("{", text.Body);
            Assert.DoesNotContain("Ignored", text.Body);
        }

        [Fact]
        public async Task FailuresAreReturnedNotThrown()
        {
            // One failure makes the first request answer 500. The client returns the failure with
            // an HttpRequestException in Exception instead of throwing, and
            // EnsureSuccessStatusCode then throws it.
            _failuresLeft = 1;
            var failed = await Client().ExecuteAsync<Echo>(r => r.Path = "a");
            Assert.False(failed.IsSuccess);
            Assert.IsType<HttpRequestException>(failed.Exception);
            Assert.Throws<HttpRequestException>(() => failed.EnsureSuccessStatusCode());

            // A free port has no listener, so the connection fails. That failure is also returned
            // in Exception rather than thrown.
            var unreachable = await Client(b => b.AddHttpClientFabric(new HttpClientOptions { Timeout = TimeSpan.FromSeconds(5) }))
                .ExecuteAsync<Echo>(r => r.Path = $"http://127.0.0.1:{TestHttpServer.FreePort()}/a");
            Assert.False(unreachable.IsSuccess);
            Assert.NotNull(unreachable.Exception);

            // A blank path is rejected by throwing ArgumentException, unlike network or status
            // failures.
            await Assert.ThrowsAsync<ArgumentException>(() => Client().ExecuteAsync<Echo>(r => r.Path = " "));
        }

        [Fact]
        public async Task RetriesUntilSuccessOrUntilTheyRunOut()
        {
            // Two failures, then success: attempts one and two get 500 and the third succeeds. The
            // retries stop there, so Requests is 3 even though CountRetry allows more.
            _failuresLeft = 2;
            var retried = await Client().ExecuteWithRetryAsync<Echo>(r => r.Path = "a",
                p => { p.CountRetry = 3; p.Interval = TimeSpan.FromMilliseconds(10); });
            Assert.True(retried.IsSuccess);
            Assert.Equal(3, _server.Requests);

            // CountRetry 2 gives one first try plus two retries. All three fail, so Requests goes
            // from 3 to 6.
            _failuresLeft = 10;
            var exhausted = await Client().ExecuteWithRetryAsync<Echo>(new Request { Path = "a" },
                new RetryPolicyOptions { CountRetry = 2, Interval = TimeSpan.FromMilliseconds(10) });
            Assert.False(exhausted.IsSuccess);
            Assert.Equal(6, _server.Requests);
        }

        [Fact]
        public async Task CachesSuccessfulAnswersUntilTheyExpire()
        {
            var key = Key();
            var client = Client();
            Action<CacheRequestOptions> options = o => { o.Key = key; o.ExpirationTime = TimeSpan.FromMilliseconds(300); };
            var first = await client.ExecuteWithCacheAsync<Echo>(r => r.Path = "a", options);
            var second = await client.ExecuteWithCacheAsync<Echo>(r => r.Path = "a", options);
            // The second call is served from the cache, so it returns the very same response
            // object and sends no request.
            Assert.Same(first, second);
            Assert.Equal(1, _server.Requests);

            // 500 ms is past the 300 ms expiration, so the entry is gone and the next call goes to
            // the server.
            await Task.Delay(500);
            await client.ExecuteWithCacheAsync<Echo>(r => r.Path = "a", options);
            Assert.Equal(2, _server.Requests);

            // An absolute expiration is a fixed point in time. The first call costs request 3, the
            // second is cached, and the call after the delay costs request 4.
            var absolute = new CacheRequestOptions { Key = Key(), AbsoluteExpirationTime = DateTimeOffset.UtcNow.AddMilliseconds(300) };
            await client.ExecuteWithCacheAsync<Echo>(new Request { Path = "a" }, absolute);
            await client.ExecuteWithCacheAsync<Echo>(new Request { Path = "a" }, absolute);
            await Task.Delay(500);
            await client.ExecuteWithCacheAsync<Echo>(new Request { Path = "a" }, absolute);
            Assert.Equal(4, _server.Requests);

            // An empty cache key is rejected with ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() =>
                client.ExecuteWithCacheAsync<Echo>(new Request { Path = "a" }, new CacheRequestOptions { Key = "" }));
        }

        [Fact]
        public async Task SlidingCacheIsExtendedByEachLookup()
        {
            var client = Client();
            // Lookups come every 300 ms over about 1.2 s. With IsSlide, each lookup within the 600
            // ms window pushes expiry forward, so only the first lookup reaches the server.
            var options = new CacheRequestOptions { Key = Key(), ExpirationTime = TimeSpan.FromMilliseconds(600), IsSlide = true };
            for (var i = 0; i < 4; i++)
            {
                await client.ExecuteWithCacheAsync<Echo>(new Request { Path = "a" }, options);
                await Task.Delay(300);
            }
            Assert.Equal(1, _server.Requests);
        }

        [Fact]
        public async Task RetryAndCacheKeepsOnlySuccess()
        {
            var client = Client();
            var key = Key();
            // With ten failures and CountRetry 1, two attempts fail. A failed result is not
            // cached, so the next call under the same key still goes to the server.
            _failuresLeft = 10;
            var failed = await client.ExecuteWithRetryAndCacheAsync<Echo>(r => r.Path = "a",
                p => p.CountRetry = 1, o => o.Key = key);
            Assert.False(failed.IsSuccess);
            Assert.Equal(2, _server.Requests);

            // Request 3 fails and request 4 succeeds and is cached. The second call is then
            // answered from the cache, so the total stays at 4.
            _failuresLeft = 1;
            var policy = new RetryPolicyOptions { CountRetry = 1 };
            var options = new CacheRequestOptions { Key = key };
            Assert.True((await client.ExecuteWithRetryAndCacheAsync<Echo>(new Request { Path = "a" }, policy, options)).IsSuccess);
            Assert.True((await client.ExecuteWithRetryAndCacheAsync<Echo>(new Request { Path = "a" }, policy, options)).IsSuccess);
            Assert.Equal(4, _server.Requests);
        }

        [Fact]
        public async Task HandlersLogTheTraffic()
        {
            // LoggerMessageHandler logs one line per exchange: the quoted method, the URL and the
            // quoted status text.
            using (var client = new System.Net.Http.HttpClient(new LoggerMessageHandler(_log.Logger())))
                await client.GetAsync(_server.Url + "logged");
            Assert.Contains(_log.Messages, m => m.StartsWith("\"GET\" " + _server.Url + "logged \"OK\" "));

            // HttpClientLoggingHandler logs "[HttpClient]" lines for the request, including its
            // body, and for the response.
            using (var client = new System.Net.Http.HttpClient(new HttpClientLoggingHandler(_log.Logger())))
            {
                await client.PostAsync(_server.Url + "bodies", new StringContent("{\"sent\":1}"));
                Assert.Contains(_log.Messages, m => m.StartsWith("[HttpClient] Request:") && m.Contains("sent"));
                Assert.Contains(_log.Messages, m => m.StartsWith("[HttpClient] Response:") && m.Contains("/bodies"));

                // A refused connection does not throw here. The handler turns it into a 400
                // response whose content carries the error text.
                var failed = await client.GetAsync($"http://127.0.0.1:{TestHttpServer.FreePort()}/");
                Assert.Equal(System.Net.HttpStatusCode.BadRequest, failed.StatusCode);
                Assert.Contains("refused", await failed.Content.ReadAsStringAsync());
            }
        }
    }
}
