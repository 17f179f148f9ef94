/*
 * Reads and writes JSON payloads stored under a key on a remote service over HTTP. Each call
 * builds its own HttpClient, whose requests go through a LoggerMessageHandler and then a
 * KeycloakAuthMessageHandler. GET turns the body into a GetPayloadResponse. PUT sends a
 * SetPayloadModel as JSON and returns only the Payload read back from the reply. Both methods
 * catch every exception, log it tagged ExcludeFromSentry and return null, so null means failure.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Clients.General.HttpClient.DelegatingHandlers;
using Clients.Keycloak;
using Clients.Keycloak.DelegatingHandlers;
using Clients.Payload.Interfaces;
using Clients.Payload.Models;
using Newtonsoft.Json;
using Serilog;

namespace Clients.Payload.Client
{
    public class PayloadClient : IPayloadClient
    {
        /// <summary>
        /// {0} is the configured server and {1} the key, inserted unescaped; server "x" and key
        /// "abc" give "x/api/v1/payload/abc". Server needs a scheme, or new Uri throws and the call
        /// returns null.
        /// </summary>
        private const string PayloadPath = "{0}/api/v1/payload/{1}";

        private readonly ILogger _logger;
        private readonly IKeycloakAuthClient _authClient;
        private readonly PayloadClientOptions _options;

        public PayloadClient(IKeycloakAuthClient authClient, PayloadClientOptions options, ILogger logger)
        {
            _authClient = authClient;
            _options = options;
            _logger = logger;
        }

        public async Task<GetPayloadResponse> GetInfoAsync(string payloadKey)
        {
            try
            {
                // Outer handler runs first, so logging wraps the authenticated request; the
                // handlers are created and disposed on every call.
                using var internalHandler = new LoggerMessageHandler(_logger)
                {
                    InnerHandler = new KeycloakAuthMessageHandler(_logger, _authClient)
                };
                using var client = new System.Net.Http.HttpClient(internalHandler);
                using var request = new HttpRequestMessage
                {
                    RequestUri = new Uri(string.Format(PayloadPath, _options.Server, payloadKey)),
                    Method = HttpMethod.Get
                };

                using var response = await client.SendAsync(request);
                // Any non-2xx status throws here and falls into the catch below, yielding null.
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync();
                var zktResponse = JsonConvert.DeserializeObject<GetPayloadResponse>(json);
                return zktResponse;
            }
            catch (Exception ex)
            {
                // The failure is logged at Error with the ExcludeFromSentry property set.
                _logger.ForContext("ExcludeFromSentry", true).Error(ex, ex.Message);
                return null;
            }
        }

        public async Task<dynamic> SetInfoAsync(string payloadKey, SetPayloadModel payloadBody)
        {
            try
            {
                using var internalHandler = new LoggerMessageHandler(_logger)
                {
                    InnerHandler = new KeycloakAuthMessageHandler(_logger, _authClient)
                };
                using var client = new System.Net.Http.HttpClient(internalHandler);
                using var request = new HttpRequestMessage
                {
                    RequestUri = new Uri(string.Format(PayloadPath, _options.Server, payloadKey)),
                    Method = HttpMethod.Put,
                    Content = new StringContent(JsonConvert.SerializeObject(payloadBody), Encoding.UTF8, "application/json")
                };

                using var response = await client.SendAsync(request);
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync();
                // The reply is read as a SetPayloadModel, and its expiration is dropped. A body of
                // "null" makes the next line throw, which the catch turns into null.
                var savedPayload = JsonConvert.DeserializeObject<SetPayloadModel>(json);
                return savedPayload.Payload;
            }
            catch (Exception ex)
            {
                _logger.ForContext("ExcludeFromSentry", true).Error(ex, ex.Message);
                return null;
            }
        }
    }
}
