/*
 * An HttpClientHandler that logs each request with its body before sending, and each response with
 * its body after it. An exception while sending or logging is logged with the request and turned
 * into a 400 response, so the error reaches callers as a response rather than as an exception.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Clients.General.HttpClient.Handlers
{
    /// <summary>
    /// Handler for logging requests and responses
    /// </summary>
    public class HttpClientLoggingHandler : HttpClientHandler
    {
        private readonly ILogger _logger;

        /// <summary>
        /// Placeholders are filled in order: the message text first, then the body.
        /// </summary>
        private readonly string _templateRequestString = "[HttpClient] Request:\r\n{Request}\r\nBody:\r\n{Body}";
        private readonly string _templateResponseString = "[HttpClient] Response:\r\n{Response}\r\nBody:\r\n{Body}";
        
        public HttpClientLoggingHandler(ILogger logger)
        {
            _logger = logger;
        }
        protected async override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            try
            {
                // The body is read by blocking on the read task; when the request has no content,
                // the Body value is null.
                _logger?.Information(_templateRequestString, request.ToString(), request.Content?.ReadAsStringAsync().Result);

                var response = await base.SendAsync(request, cancellationToken);

                _logger?.Information(_templateResponseString, response.ToString(), response.Content?.ReadAsStringAsync().Result);

                return response;
            }
            catch (Exception ex)
            {

                // The failure entry reuses the request template with the exception attached, so it
                // shows what was sent, not what came back.
                _logger?.Information(ex, _templateRequestString, request.ToString(), request.Content?.ReadAsStringAsync().Result);

                // Callers receive a 400 whose body is the error of the failed send, not a server
                // reply.
                return new HttpResponseMessage
                {
                    StatusCode = HttpStatusCode.BadRequest,
                    Content = new StringContent(ex.GetBaseException().Message, Encoding.UTF8, "text/plain"),
                    RequestMessage = request
                };
            }
        }
    }
}
