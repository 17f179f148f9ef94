// Stand-in for the maker's sign-in client: the token it hands out.
namespace Clients.Keycloak
{
    public class KeycloakUserToken
    {
        public string TokenType { get; set; }
        public string AccessToken { get; set; }
    }
}
