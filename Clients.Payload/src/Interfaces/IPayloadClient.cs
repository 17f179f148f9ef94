/*
 * Lets callers read or write keyed payloads without depending on the HTTP client.
 */
using System.Threading.Tasks;
using Clients.Payload.Models;

namespace Clients.Payload.Interfaces
{
    public interface IPayloadClient
    {
        Task<GetPayloadResponse> GetInfoAsync(string payloadKey);
        Task<dynamic> SetInfoAsync(string payloadKey, SetPayloadModel payloadBody);
    }
}
