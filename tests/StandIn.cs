using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json.Linq;

namespace Tests
{
    /// <summary>
    /// The stand-in terminal server, started once for the test run on a free port, and calls to it.
    /// </summary>
    public static class StandIn
    {
        private static readonly Lazy<string> LazyUrl = new Lazy<string>(() =>
        {
            var port = TestHttpServer.FreePort();
            new TerminalServer.TerminalServer(new[] { $"port={port}", "location.city=Springfield", "location.lat=52.5" }).Start();
            return $"http://127.0.0.1:{port}";
        });

        public static string Url => LazyUrl.Value;

        /// <summary>
        /// A cache of its own: CachingService() shares one static cache.
        /// </summary>
        public static IAppCache NewCache() => new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())));

        public static async Task<JToken> SendAsync(HttpMethod method, string path, object body = null)
        {
            using var client = new System.Net.Http.HttpClient();
            using var request = new HttpRequestMessage(method, Url + path);
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer tests");
            if (body != null)
                request.Content = new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            using var response = await client.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            return string.IsNullOrEmpty(text) ? null : JToken.Parse(text);
        }

        /// <summary>
        /// Waits up to ten seconds for the condition to hold.
        /// </summary>
        public static async Task<bool> Eventually(Func<Task<bool>> condition)
        {
            for (var i = 0; i < 100; i++)
            {
                if (await condition())
                    return true;
                await Task.Delay(100);
            }
            return false;
        }

        public static Task<bool> Eventually(Func<bool> condition) => Eventually(() => Task.FromResult(condition()));
    }
}
