// Stand-in for the maker's sign-in client: puts the token into each request's Authorization
// header ("TokenType AccessToken") and sends the request on through its own HttpClientHandler.
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Clients.Keycloak.DelegatingHandlers
{
    public class KeycloakAuthMessageHandler : DelegatingHandler
    {
        private readonly ILogger _logger;
        private readonly IKeycloakAuthClient _authClient;

        public KeycloakAuthMessageHandler(ILogger logger, IKeycloakAuthClient authClient)
        {
            _logger = logger;
            _authClient = authClient;
            InnerHandler = new HttpClientHandler();
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var token = await _authClient.GetTokenAsync();
            request.Headers.Authorization = new AuthenticationHeaderValue(token.TokenType, token.AccessToken);
            _logger?.Debug("[{Handler}] Token added to {Url}", nameof(KeycloakAuthMessageHandler), request.RequestUri);
            return await base.SendAsync(request, cancellationToken);
        }
    }
}
