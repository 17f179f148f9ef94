// Stand-in for the maker's sign-in client: there is no sign-in server here, so it hands out
// a bearer token of its own, made once per client.
using System;
using System.Threading.Tasks;

namespace Clients.Keycloak
{
    public class KeycloakAuthClient : IKeycloakAuthClient
    {
        private readonly KeycloakUserToken _token = new KeycloakUserToken
        {
            TokenType = "Bearer",
            AccessToken = Guid.NewGuid().ToString("N")
        };

        public Task<KeycloakUserToken> GetTokenAsync() => Task.FromResult(_token);
    }
}
