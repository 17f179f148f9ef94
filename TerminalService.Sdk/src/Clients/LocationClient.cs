/*
 * Looks up the host's approximate location from an external JSON endpoint and keeps the result in
 * the shared app cache under the key "Location", so later calls reuse one lookup. A successful
 * result is kept for twelve hours, with its coordinates slightly randomised. Any failure is logged
 * and returned as an empty LocationResponse that expires after one millisecond, so the next call
 * tries again.
 */
using System;

using System.Net.Http;

using System.Threading.Tasks;

using Clients.General.HttpClient.DelegatingHandlers;

using Clients.General.HttpClient.Models.Configurations;

using LazyCache;

using Newtonsoft.Json;

using Serilog;

using TerminalService.Sdk.Interfaces;

using TerminalService.Sdk.Models.Terminals;

namespace TerminalService.Sdk.Clients
{
    public class LocationClient : ILocationClient
    {
        private readonly ILogger _logger;
        private readonly IAppCache _appCache;

        private readonly RetryPolicyOptions _policyOptions = new RetryPolicyOptions
        {
            Interval = TimeSpan.FromSeconds(10),
            CountRetry = 20
        };

        public LocationClient(
            ILogger logger,
            IAppCache appCache
        )
        {
            _logger = logger;
            _appCache = appCache;
        }

        public async Task<LocationResponse> GetLocationAsync()
        {
            return await _appCache.GetOrAddAsync("Location", async context =>
            {
                try
                {
                    using LoggerMessageHandler messageHandler = new LoggerMessageHandler(_logger);
                    using var client = new HttpClient(messageHandler);
                    using var request = new HttpRequestMessage(HttpMethod.Get, "http://ip-api.com/json");
                    using HttpResponseMessage response = await client.SendAsync(request);
                    response.EnsureSuccessStatusCode();

                    // A JSON body of null yields a default LocationResponse instead of null, so
                    // the coordinate shift below never dereferences null.
                    LocationResponse location =
                        JsonConvert.DeserializeObject<LocationResponse>(await response.Content.ReadAsStringAsync()) ?? new LocationResponse();

                    // On random coordinates
                    var r = new Random();
                    // NextDouble is in [0, 1), so each offset falls in [-0.00005, 0.00005)
                    // degrees; for example 0.8 gives (0.8 - 0.5) / 10000 = 0.00003.
                    location.Lat += (r.NextDouble() - 0.5) / 10_000;
                    location.Lon += (r.NextDouble() - 0.5) / 10_000;
                    context.AbsoluteExpirationRelativeToNow = TimeSpan.FromHours(12);

                    return location;
                }
                catch (Exception e)
                {
                    _logger?.Error(e, "[{Client}] {ExceptionMessage}", nameof(LocationClient), e.Message);
                    // The near-zero lifetime stops the empty fallback from being served from the
                    // cache.
                    context.AbsoluteExpirationRelativeToNow = TimeSpan.FromMilliseconds(1);
                    return new LocationResponse();
                }
            });
        }
    }
}
