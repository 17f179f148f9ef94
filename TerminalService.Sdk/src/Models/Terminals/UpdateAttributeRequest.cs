/*
 * Request holding one attribute update as a "key" string and a "value" string.
 */
using Newtonsoft.Json;

namespace TerminalService.Sdk.Models.Terminals
{
    public class UpdateAttributeRequest
    {
        [JsonProperty("key")]
        public string Key { set; get; }
        
        [JsonProperty("value")]
        public string Value { set; get; }
    }
}
