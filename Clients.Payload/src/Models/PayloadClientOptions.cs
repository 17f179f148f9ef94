/*
 * Server base address that every PayloadClient request path is prefixed with.
 */
namespace Clients.Payload.Models
{
    public class PayloadClientOptions
    {
        public string Server { get; set; }
    }
}
