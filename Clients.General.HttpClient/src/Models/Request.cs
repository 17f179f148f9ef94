/*
 * Describes one call: a path, a method (GET by default), headers, and a body whose content type
 * defaults to NoBody.
 */
using System.Collections.Generic;
using System.Net.Http;

namespace Clients.General.HttpClient.Models
{
    public class Request
    {
        public string Path { get; set; }
        public HttpMethod Method { get; set; } = HttpMethod.Get;
        public ContentType ContentType { get; set; } = ContentType.NoBody;
        public IDictionary<string, object> Headers { get; set; }

        public object Body { get; set; }
    }
}
