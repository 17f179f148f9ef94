/*
 * PUT body and reply shape; Payload accepts any object Newtonsoft.Json can serialize.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Clients.Payload.Models
{
    public class SetPayloadModel
    {
        [JsonProperty("expiration")]
        public int Expiration { get; set; }

        [JsonProperty("payload")]
        public object Payload { get; set; }
    }
}
