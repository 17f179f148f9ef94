/*
 * Request body carrying attributes as string pairs under "attributes"; a list allows repeated
 * keys.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TerminalService.Sdk.Models.Terminals
{
    public class ConnectBody
    {
        [JsonProperty("attributes")]
        public List<KeyValuePair<string, string>> Attributes { set; get; }
    }
}
