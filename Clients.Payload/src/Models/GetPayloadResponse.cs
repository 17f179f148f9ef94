/*
 * Maps the GET reply's seconds_left and payload fields; payload stays an untyped JObject.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Clients.Payload.Models
{
    public class GetPayloadResponse
    {
        [JsonProperty("seconds_left")]
        public int SecondsLeft { get; set; }

        [JsonProperty("payload")]
        public JObject Payload { get; set; }
    }
}
