/*
 * Hands out IGenericHttpClient instances, passing options, logger and serializer as typed
 * parameters. The overload without arguments resolves from the captured scope and uses the
 * registered options. The overload with options first opens a child scope, so its client is a
 * separate scoped instance.
 */
using Autofac;
using Autofac.Core;
using Clients.General.HttpClient.Interfaces;
using Clients.General.HttpClient.Models.Configurations;
using Serilog;

namespace Clients.General.HttpClient
{
    /// <summary>
    /// http client fabric
    /// </summary>
    public class HttpClientFabric
    {
        private readonly ILifetimeScope _lifetimeScope;

        public HttpClientFabric(ILifetimeScope lifetimeScope)
        {
            _lifetimeScope = lifetimeScope;
        }
        /// <summary>
        /// Create default instance of http client
        /// </summary>
        /// <returns><see cref="IGenericHttpClient"/></returns>
        public IGenericHttpClient Client() => _lifetimeScope.Resolve<IGenericHttpClient>(GetParameters());

        /// <summary>
        /// Create instance of http client with options
        /// </summary>
        /// <param name="options"><see cref="HttpClientOptions"/></param>
        /// <returns><see cref="IGenericHttpClient"/></returns>
        public IGenericHttpClient Client(HttpClientOptions options) => _lifetimeScope.BeginLifetimeScope().Resolve<IGenericHttpClient>(GetParameters(options));
        private Parameter[] GetParameters(HttpClientOptions options = default)
        {
            if (options == null)
            {
                // Falls back to the registered options only when none were passed; TryResolve
                // leaves the value null if nothing is registered.
                _lifetimeScope.TryResolve(out options);
            }
            // The logger and serializer come from the captured scope, not the child scope, and
            // stay null when they are not registered.
            _lifetimeScope.TryResolve(out ILogger logger);
            _lifetimeScope.TryResolve(out ISerializeService serializeService);

            return new Parameter[]
            {
                new TypedParameter(typeof(HttpClientOptions), options),
                new TypedParameter(typeof(ILogger), logger),
                new TypedParameter(typeof(ISerializeService), serializeService)
            };
        }
    }
}
