// Stand-in for the maker's sign-in client: hands out the token that requests carry.
using System.Threading.Tasks;

namespace Clients.Keycloak
{
    public interface IKeycloakAuthClient
    {
        Task<KeycloakUserToken> GetTokenAsync();
    }
}
