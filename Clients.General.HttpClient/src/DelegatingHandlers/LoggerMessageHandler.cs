/*
 * Times each outgoing request and writes one information entry per call. On success the entry
 * holds the method, URL, status and elapsed milliseconds. When sending throws, it holds the error
 * text instead, and the exception is then rethrown unchanged.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Clients.General.HttpClient.DelegatingHandlers
{
    public class LoggerMessageHandler : DelegatingHandler
    {
        private readonly ILogger _logger;
        public LoggerMessageHandler(ILogger logger)
        {
            _logger = logger;
            // The handler ends the chain itself with a plain network handler, so nothing can be
            // placed behind it.
            InnerHandler = new HttpClientHandler();
        }
        protected async override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var stopwatch = Stopwatch.StartNew();

            HttpResponseMessage result;
            try
            {
                result = await base.SendAsync(request, cancellationToken);
            }
            catch(System.Exception ex)
            {
                // Logs the inner exception's message when there is one, otherwise the outer
                // message.
                _logger.Information("{Method} {Url}\n\tMessage:{Message}", request.Method.Method, request.RequestUri, ex.InnerException?.Message ?? ex.Message);
                throw;
            }
            _logger.Information("{Method} {Url} {Status} {ElapsedMilliseconds}", request.Method.Method, request.RequestUri,
                                result.StatusCode.ToString(), stopwatch.ElapsedMilliseconds);
            return result;
        }
    }
}
