/*
 * Talks to the terminal server for the device and component named in
 * ITerminalServiceConfiguration: it connects the component, pushes attributes and configuration,
 * and reports task status. Calls built as Request objects go through the HttpClientFabric client,
 * with an Authorization header requested from the Keycloak client on every call. Task updates
 * instead use a raw HttpClient whose handler chain logs and adds Keycloak authentication. The
 * connect result is cached per device and component. Error handling differs by method: connect
 * logs and rethrows, config and task updates log and swallow, and attribute updates do neither.
 */
using System;

using System.Collections.Generic;

using System.IO;

using System.Net.Http;

using System.Threading;

using System.Threading.Tasks;

using Clients.General.HttpClient;

using Clients.General.HttpClient.DelegatingHandlers;

using Clients.General.HttpClient.Models;

using Clients.General.HttpClient.Models.Configurations;

using Clients.Keycloak;

using Clients.Keycloak.DelegatingHandlers;

using LazyCache;

using Newtonsoft.Json;

using Serilog;

using TerminalService.Sdk.Interfaces;

using TerminalService.Sdk.Models.Terminals;

using TerminalService.Sdk.RabbitMQ;

using LoggerMessageHandler = Clients.General.HttpClient.DelegatingHandlers.LoggerMessageHandler;

namespace TerminalService.Sdk.Clients
{
    public class TerminalClient : ITerminalClient
    {
        private readonly ILogger _logger;
        private readonly IAppCache _appCache;
        private readonly ITerminalServiceConfiguration _configuration;
        private readonly IKeycloakAuthClient _authClient;
        private readonly HttpClientFabric _httpClientFabric;
        private readonly IFileSystemService _fileSystemService;
        private readonly IDeviceService _deviceService;
        private readonly RabbitMqFabric _rabbitMqFabric;

        /// <summary>
        /// Used by ConnectAsync and UpdateConfigAsync; TryUpdateTaskAsync and UpdateAttributesAsync
        /// send once without it.
        /// </summary>
        private readonly RetryPolicyOptions _policyOptions = new RetryPolicyOptions
        {
            Interval = TimeSpan.FromSeconds(10),
            CountRetry = 20
        };

        public TerminalClient(
            ILogger logger,
            IAppCache appCache,
            ITerminalServiceConfiguration configuration,
            IKeycloakAuthClient authClient,
            HttpClientFabric httpClientFabric,
            IFileSystemService fileSystemService,
            IDeviceService deviceService,
            RabbitMqFabric rabbitMqFabric
        )
        {
            _logger = logger;
            _appCache = appCache;
            _configuration = configuration;
            _authClient = authClient;
            _httpClientFabric = httpClientFabric;
            _fileSystemService = fileSystemService;
            _deviceService = deviceService;
            _rabbitMqFabric = rabbitMqFabric;
        }

        /// <summary>
        /// Uses the configured DeviceGuid and ComponentKey. Because the private overload caches by
        /// those two values, attributes passed after the first successful call are not sent again
        /// while the entry lives.
        /// </summary>
        public async Task<ConnectDTO> ConnectAsync(List<KeyValuePair<string, string>> attributes,
            CancellationToken cancellationToken = default)
        {
            return await ConnectAsync(_configuration.DeviceGuid, _configuration.ComponentKey, attributes, cancellationToken);
        }

        /// <summary>
        /// Sends the list as the JSON body of a single PUT with no try/catch, so whatever
        /// ExecuteAsync throws reaches the caller.
        /// </summary>
        public async Task UpdateAttributesAsync(List<KeyValuePair<string, string>> attributes, CancellationToken cancellationToken = default)
        {
            var request = new Request
            {
                Path = $"{_configuration.Server}/api/v1/terminals/{_configuration.DeviceGuid}/attributes",
                Method = HttpMethod.Put,
                Headers = await GetDefaultHeaders(),
                ContentType = ContentType.Json,
                Body = attributes
            };

            await _httpClientFabric.Client().ExecuteAsync<string>(request, cancellationToken);
        }

        /// <summary>
        /// Wraps the config in a one-element list keyed by ComponentKey and PUTs it with retries; a
        /// failing status or any exception is only logged, so callers never see an error from this
        /// method.
        /// </summary>
        public async Task UpdateConfigAsync<TConfig>(TConfig config, CancellationToken cancellationToken = default)
            where TConfig : class
        {
            try
            {
                var body = new List<UpdateConfig<TConfig>>
                {
                    new UpdateConfig<TConfig>
                    {
                        Key = _configuration.ComponentKey,
                        Data = config
                    }
                };

                var request = new Request
                {
                    Path = $"{_configuration.Server}/api/v1/terminals/{_configuration.DeviceGuid}/configs",
                    Method = HttpMethod.Put,
                    Headers = await GetDefaultHeaders(),
                    Body = body,
                    ContentType = ContentType.Json
                };

                (await _httpClientFabric.Client().ExecuteWithRetryAsync<string>(request, _policyOptions, cancellationToken))
                .EnsureSuccessStatusCode();
            }
            catch (Exception e)
            {
                _logger?.Error(e, "[{Client}] {ExceptionMessage}", nameof(TerminalClient), e.Message);
            }
        }

        /// <summary>
        /// Reports a status with no result: new object() serializes to {} as the result field, and
        /// no file is attached.
        /// </summary>
        public async Task TryUpdateTaskAsync(Guid taskId, Enums.TerminalTaskStatus terminalTaskStatus, CancellationToken cancellationToken = default)
        {
            await TryUpdateTaskAsync(taskId, terminalTaskStatus, new object(), null, cancellationToken);
        }

        /// <summary>
        /// Sends a multipart PUT to the task endpoint with the fields status and result, plus
        /// result_file when filePath is not blank; any failure, including a non-success status, is
        /// logged and swallowed.
        /// </summary>
        public async Task TryUpdateTaskAsync<TResult>(Guid taskId, Enums.TerminalTaskStatus terminalTaskStatus, TResult result, string filePath = null,
            CancellationToken cancellationToken = default) where TResult : class
        {
            try
            {
                // Logging runs first, with KeycloakAuthMessageHandler as its inner handler, so
                // authentication here comes from the handler rather than from GetDefaultHeaders.
                var loggerMessageHandler = new LoggerMessageHandler(_logger)
                {
                    InnerHandler = new KeycloakAuthMessageHandler(_logger, _authClient)
                };
                using var client = new HttpClient(loggerMessageHandler);
                using var request = new HttpRequestMessage(HttpMethod.Put,
                    $"{_configuration.Server}/api/v1/tasks/{taskId}");

                // Nulls are dropped and reference loops skipped, so a result that contains a cycle
                // still serializes instead of throwing.
                var settings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                    Formatting = Formatting.None
                };
                // The status field carries the enum member name, e.g. TerminalTaskStatus.Success
                // is sent as "Success".
                using var content = new MultipartFormDataContent
                {
                    {new StringContent(terminalTaskStatus.ToString()), "status"},
                    {new StringContent(JsonConvert.SerializeObject(result, settings)), "result"}
                };

                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    // The stream comes back through an out parameter and is read by StreamContent
                    // when the request is sent.
                    _fileSystemService.GetFileStream(filePath, out Stream fileStream);

                    // Only the file name is sent, e.g. a path ending in logs\run.txt is uploaded
                    // as run.txt.
                    var info = new FileInfo(filePath);
                    content.Add(new StreamContent(fileStream), "result_file", info.Name);
                }

                request.Content = content;
                using HttpResponseMessage response = await client.SendAsync(request);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception e)
            {
                _logger?.Error(e, "[{Client}] {ExceptionMessage}", nameof(TerminalClient), e.Message);
            }
        }

        private async Task<ConnectDTO> ConnectAsync(Guid deviceGuid, string componentKey, List<KeyValuePair<string, string>> attributes,
            CancellationToken cancellationToken = default)
        {
            // Keyed by device and component, e.g. "Connect {guid} main" for component key main. No
            // expiration is set here, so a success is reused under the cache's default lifetime.
            return await _appCache.GetOrAddAsync($"Connect {deviceGuid} {componentKey}", async entry =>
            {
                try
                {
                    var body = new ConnectBody() {Attributes = attributes};

                    var request = new Request
                    {
                        Path = $"{_configuration.Server}/api/v1/terminals/{deviceGuid}/components/{componentKey}/connect",
                        Method = HttpMethod.Put,
                        Headers = await GetDefaultHeaders(),
                        ContentType = ContentType.Json,
                        Body = body
                    };

                    Response<ConnectDTO> response = await _httpClientFabric.Client()
                        .ExecuteWithRetryAsync<ConnectDTO>(request, _policyOptions, cancellationToken);
                    response.EnsureSuccessStatusCode();
                    return response.Body;
                }
                catch (Exception e)
                {
                    _logger?.Error(e, "[{Client}] {ExceptionMessage}", nameof(TerminalClient), e.Message);
                    // Rethrown after logging, so connect failures reach the caller, unlike the
                    // config and task updates.
                    throw;
                }
            });
        }

        /// <summary>
        /// Requests a token on each call and builds "TokenType AccessToken", e.g. type Bearer and
        /// token abc give "Bearer abc".
        /// </summary>
        private async Task<Dictionary<string, object>> GetDefaultHeaders()
        {
            KeycloakUserToken token = await _authClient.GetTokenAsync();
            return new Dictionary<string, object> {{"Authorization", token.TokenType + " " + token.AccessToken},};
        }
    }
}
