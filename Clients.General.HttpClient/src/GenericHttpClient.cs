/*
 * Sends HTTP requests described by a Request through one HttpClient per instance, whose handler
 * chain starts at LoggerMessageHandler, and returns failures of the exchange inside the
 * Response<TEntity> instead of throwing them. ExecuteAsync is the one method that sends.
 * ExecuteWithRetryAsync calls it again while it fails, and WithCacheAsync wraps either the plain
 * or the retrying call. Each Action<> overload builds its argument objects with Fill and forwards
 * to the matching object overload. The static Cache is shared by all instances and keyed only by
 * CacheRequestOptions.Key, so callers must choose keys that tell requests apart.
 */
using Clients.General.HttpClient.DelegatingHandlers;
using Clients.General.HttpClient.Extensions;
using Clients.General.HttpClient.Interfaces;
using Clients.General.HttpClient.Models;
using Clients.General.HttpClient.Models.Configurations;
using Microsoft.Extensions.Caching.Memory;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Clients.General.HttpClient
{
    /// <summary>
    /// <see cref="IGenericHttpClient"/> over one <see cref="System.Net.Http.HttpClient"/> that logs
    /// through <see cref="LoggerMessageHandler"/>. Failures are logged and returned in the response.
    /// </summary>
    internal class GenericHttpClient : IGenericHttpClient
    {
        /// <summary>
        /// Shared by every client, so a cached answer outlives the client that fetched it.
        /// </summary>
        private static readonly MemoryCache Cache = new MemoryCache(new MemoryCacheOptions());

        private readonly HttpClientOptions _options;
        private readonly ILogger _logger;
        private readonly ISerializeService _serializeService;
        private readonly System.Net.Http.HttpClient _httpClient;

        public GenericHttpClient(HttpClientOptions options, ILogger logger, ISerializeService serializeService)
        {
            // A null options object falls back to the defaults of a new HttpClientOptions, so
            // later reads of BaseUrl and Timeout need no null checks.
            _options = options ?? new HttpClientOptions();
            _logger = logger ?? Log.Logger;
            // Must run after _logger is set, because the default serializer is built with the
            // logger already resolved above.
            _serializeService = serializeService ?? new SerializeService(_logger, new JsonConvertOptions());
            // When Timeout runs out, HttpClient cancels the send with TaskCanceledException, which
            // ExecuteAsync catches and returns as a failed response.
            _httpClient = new System.Net.Http.HttpClient(new LoggerMessageHandler(_logger)) { Timeout = _options.Timeout };
        }

        public async Task<Response<TEntity>> ExecuteAsync<TEntity>(Request request, CancellationToken cancellationToken = default)
            where TEntity : class
        {
            // These checks run before the try block, so whatever they do on bad input reaches the
            // caller directly instead of landing in Response.Exception.
            ObjectExtension.NotNull(request, nameof(request));
            var path = ObjectExtension.NotEmptyString(request.Path, nameof(request.Path));
            var response = new Response<TEntity>();
            // The stopwatch covers serialization, sending and deserialization, and ExecuteTime is
            // set on failure as well as success.
            var stopwatch = Stopwatch.StartNew();
            try
            {
                using var message = new HttpRequestMessage(request.Method, GetUri(path));
                // Null Headers count as none. TryAddWithoutValidation returns false for content
                // headers such as Content-Type, so those are dropped here without error.
                foreach (var header in request.Headers ?? Enumerable.Empty<KeyValuePair<string, object>>())
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value?.ToString());
                // Only ContentType.Json sends a body, so with NoBody the Body is ignored even when
                // it is set.
                if (request.ContentType == ContentType.Json)
                    message.Content = new StringContent(_serializeService.Serialize(request.Body), Encoding.UTF8, "application/json");

                using var result = await _httpClient.SendAsync(message, cancellationToken);
                // Headers are copied before EnsureSuccessStatusCode, so a failed status still
                // returns its headers. Several values of one header are joined, e.g. values a and
                // b give "a,b".
                response.Headers = result.Headers.Concat(result.Content.Headers)
                    .ToDictionary(header => header.Key, header => (object)string.Join(",", header.Value));
                // A non-2xx status throws HttpRequestException, which leaves Body null and
                // IsSuccess false.
                result.EnsureSuccessStatusCode();

                var body = await result.Content.ReadAsStringAsync();
                // A string TEntity gets the raw text. An empty or whitespace body skips the
                // serializer, so for other types Body is null while IsSuccess is still true, e.g.
                // for a 204 reply.
                response.Body = typeof(TEntity) == typeof(string) || string.IsNullOrWhiteSpace(body)
                    ? body as TEntity
                    : _serializeService.Deserialize<TEntity>(body);
                // Set last, so any throw earlier in the try leaves IsSuccess false.
                response.IsSuccess = true;
            }
            catch (Exception ex)
            {
                // Cancellation through the token also ends up here, logged as an error and
                // returned in Exception instead of being rethrown.
                _logger.Error(ex, "[{Client}] {Method} {Path} is failed: {ExMessage}", nameof(GenericHttpClient), request.Method, request.Path, ex.Message);
                response.Exception = ex;
            }
            response.ExecuteTime = stopwatch.Elapsed;
            return response;
        }

        public Task<Response<TEntity>> ExecuteAsync<TEntity>(Action<Request> request, CancellationToken cancellationToken = default)
            where TEntity : class
            => ExecuteAsync<TEntity>(Fill(request, nameof(request)), cancellationToken);

        public async Task<Response<TEntity>> ExecuteWithRetryAsync<TEntity>(Request request, RetryPolicyOptions policyOptions, CancellationToken cancellationToken = default)
            where TEntity : class
        {
            // Only policyOptions is checked here, because ExecuteAsync checks the request on every
            // attempt.
            ObjectExtension.NotNull(policyOptions, nameof(policyOptions));
            var response = await ExecuteAsync<TEntity>(request, cancellationToken);
            // CountRetry counts extra attempts. With CountRetry 2 there are at most three calls,
            // and with null there is one. The last response is returned even when it failed.
            for (var retry = 0; !response.IsSuccess && retry < (policyOptions.CountRetry ?? 0); retry++)
            {
                // Unlike failures inside ExecuteAsync, a cancellation during this delay escapes as
                // an exception. A null Interval retries with no wait.
                await Task.Delay(policyOptions.Interval ?? TimeSpan.Zero, cancellationToken);
                response = await ExecuteAsync<TEntity>(request, cancellationToken);
            }
            return response;
        }

        public Task<Response<TEntity>> ExecuteWithRetryAsync<TEntity>(Action<Request> request, Action<RetryPolicyOptions> policyOptions, CancellationToken cancellationToken = default)
            where TEntity : class
            => ExecuteWithRetryAsync<TEntity>(Fill(request, nameof(request)), Fill(policyOptions, nameof(policyOptions)), cancellationToken);

        public Task<Response<TEntity>> ExecuteWithCacheAsync<TEntity>(Request request, CacheRequestOptions options, CancellationToken cancellationToken = default)
            where TEntity : class
            => WithCacheAsync(options, () => ExecuteAsync<TEntity>(request, cancellationToken));

        public Task<Response<TEntity>> ExecuteWithCacheAsync<TEntity>(Action<Request> request, Action<CacheRequestOptions> options, CancellationToken cancellationToken = default)
            where TEntity : class
            => ExecuteWithCacheAsync<TEntity>(Fill(request, nameof(request)), Fill(options, nameof(options)), cancellationToken);

        /// <summary>
        /// The cache wraps the whole retry loop, so a cache hit skips all attempts and only a final
        /// success is stored.
        /// </summary>
        public Task<Response<TEntity>> ExecuteWithRetryAndCacheAsync<TEntity>(Request request, RetryPolicyOptions policyOptions, CacheRequestOptions options, CancellationToken cancellationToken = default)
            where TEntity : class
            => WithCacheAsync(options, () => ExecuteWithRetryAsync<TEntity>(request, policyOptions, cancellationToken));

        public Task<Response<TEntity>> ExecuteWithRetryAndCacheAsync<TEntity>(Action<Request> request, Action<RetryPolicyOptions> policyOptions, Action<CacheRequestOptions> options, CancellationToken cancellationToken = default)
            where TEntity : class
            => ExecuteWithRetryAndCacheAsync<TEntity>(Fill(request, nameof(request)), Fill(policyOptions, nameof(policyOptions)), Fill(options, nameof(options)), cancellationToken);

        /// <summary>
        /// A cached answer is returned without a request; only a successful answer is kept.
        /// </summary>
        private static async Task<Response<TEntity>> WithCacheAsync<TEntity>(CacheRequestOptions options, Func<Task<Response<TEntity>>> execute)
            where TEntity : class
        {
            ObjectExtension.NotNull(options, nameof(options));
            // The key ignores the request and TEntity. Two requests with the same key share one
            // entry. An entry stored for another TEntity fails the typed TryGetValue, so it is
            // fetched again and then replaced.
            var key = ObjectExtension.NotEmptyString(options.Key, nameof(options.Key));
            // The same Response instance goes to every caller that hits the cache, with the
            // ExecuteTime of the first fetch, so changing it affects later hits.
            if (Cache.TryGetValue(key, out Response<TEntity> cached))
                return cached;

            var response = await execute();
            // Failures are not stored, so the next call with this key sends again. With IsSlide,
            // ExpirationTime is a sliding window: 5 minutes drops the entry after 5 minutes
            // without a read. Otherwise the same value expires the entry 5 minutes after it is
            // stored. AbsoluteExpirationTime applies in both cases.
            if (response.IsSuccess)
                Cache.Set(key, response, new MemoryCacheEntryOptions
                {
                    AbsoluteExpiration = options.AbsoluteExpirationTime,
                    AbsoluteExpirationRelativeToNow = options.IsSlide ? null : options.ExpirationTime,
                    SlidingExpiration = options.IsSlide ? options.ExpirationTime : null
                });
            return response;
        }

        private static T Fill<T>(Action<T> fill, string name) where T : new()
        {
            // The new() constraint supplies the defaults, and the caller's action only changes the
            // fresh instance, which no one else shares.
            var value = new T();
            ObjectExtension.NotNull(fill, name)(value);
            return value;
        }

        /// <summary>
        /// An absolute path is taken as it is; any other is joined to the BaseUrl.
        /// </summary>
        private Uri GetUri(string path) =>
            string.IsNullOrEmpty(_options.BaseUrl) || path.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? new Uri(path)
                : new Uri(new Uri(_options.BaseUrl.TrimEnd('/') + "/"), path.TrimStart('/'));
    }
}
