/*
 * Newtonsoft settings copied into every serializer call.
 */
using Newtonsoft.Json;

namespace Clients.General.HttpClient.Models.Configurations
{
    public class JsonConvertOptions
    {
        public Formatting Formatting { get; set; }
        public NullValueHandling NullValueHandling { get; set; }
    }
}
