/*
 * Supplies the host location; LocationClient returns a cached, slightly randomised result.
 */
using System.Threading.Tasks;


using TerminalService.Sdk.Models.Terminals;



namespace TerminalService.Sdk.Interfaces
{
    public interface ILocationClient
    {
        Task<LocationResponse> GetLocationAsync();
    }
}
