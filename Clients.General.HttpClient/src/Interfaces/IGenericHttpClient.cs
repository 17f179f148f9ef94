using Clients.General.HttpClient.Models;
using Clients.General.HttpClient.Models.Configurations;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Clients.General.HttpClient.Interfaces
{
    /// <summary>
    /// Wrapper helpers over an <see cref="System.Net.Http.HttpClient"/>.
    /// </summary>
    public interface IGenericHttpClient
    {
        /// <summary>
        /// Perform http request with default parameters
        /// </summary>
        /// <param name="request"><see cref="Request"/></param>
        /// <param name="cancellationToken"></param>
        /// <typeparam name="TEntity"><see cref="class"/></typeparam>
        /// <returns>Instance of <see cref="Response{TEntity}"/></returns>
        Task<Response<TEntity>> ExecuteAsync<TEntity>(Request request, CancellationToken cancellationToken = default)
            where TEntity : class;


        /// <summary>
        /// Perform http request with default parameters
        /// </summary>
        /// <param name="request"><see cref="Request"/></param>
        /// <param name="cancellationToken"></param>
        /// <typeparam name="TEntity"><see cref="class"/></typeparam>
        /// <returns>Instance of <see cref="Response{TEntity}"/></returns>
        Task<Response<TEntity>> ExecuteAsync<TEntity>(Action<Request> request, CancellationToken cancellationToken = default)
            where TEntity : class;

        /// <summary>
        /// Perform http request and attempt retries in case of failure
        /// </summary>
        /// <param name="request"><see cref="Request"/></param>
        /// <param name="policyOptions"><see cref="RetryPolicyOptions"/></param>
        /// <param name="cancellationToken"></param>
        /// <typeparam name="TEntity"><see cref="class"/></typeparam>
        /// <returns>Instance of <see cref="Response{TEntity}"/></returns>
        Task<Response<TEntity>> ExecuteWithRetryAsync<TEntity>(Request request, RetryPolicyOptions policyOptions, CancellationToken cancellationToken = default)
            where TEntity : class;

        /// <summary>
        /// Perform http request and attempt retries in case of failure
        /// </summary>
        /// <param name="request"><see cref="Request"/></param>
        /// <param name="policyOptions"><see cref="RetryPolicyOptions"/></param>
        /// <param name="cancellationToken"></param>
        /// <typeparam name="TEntity"><see cref="class"/></typeparam>
        /// <returns>Instance of <see cref="Response{TEntity}"/></returns>
        Task<Response<TEntity>> ExecuteWithRetryAsync<TEntity>(Action<Request> request, Action<RetryPolicyOptions> policyOptions, CancellationToken cancellationToken = default)
            where TEntity : class;

        /// <summary>
        /// Perform http request and return the data from the cache
        /// </summary>
        /// <param name="request"><see cref="Request"/></param>
        /// <param name="options"><see cref="CacheRequestOptions"/></param>
        /// <param name="cancellationToken"></param>
        /// <typeparam name="TEntity"><see cref="class"/></typeparam>
        /// <returns>Instance of <see cref="Response{TEntity}"/></returns>
        Task<Response<TEntity>> ExecuteWithCacheAsync<TEntity>(Request request, CacheRequestOptions options, CancellationToken cancellationToken = default)
            where TEntity : class;

         /// <summary>
        /// Perform http request and return the data from the cache
        /// </summary>
        /// <param name="request"><see cref="Request"/></param>
        /// <param name="options"><see cref="CacheRequestOptions"/></param>
        /// <param name="cancellationToken"></param>
        /// <typeparam name="TEntity"><see cref="class"/></typeparam>
        /// <returns>Instance of <see cref="Response{TEntity}"/></returns>
        Task<Response<TEntity>> ExecuteWithCacheAsync<TEntity>(Action<Request> request, Action<CacheRequestOptions> options, CancellationToken cancellationToken = default)
            where TEntity : class;

        /// <summary>
        /// Perform http request and attempt retries in case of failure and return the data from the cache
        /// </summary>
        /// <param name="request"><see cref="Request"/></param>
        /// <param name="policyOptions"><see cref="RetryPolicyOptions"/></param>
        /// <param name="options"><see cref="CacheRequestOptions"/></param>
        /// <param name="cancellationToken"></param>
        /// <typeparam name="TEntity"><see cref="class"/></typeparam>
        /// <returns>Instance of <see cref="Response{TEntity}"/></returns>
        Task<Response<TEntity>> ExecuteWithRetryAndCacheAsync<TEntity>(Request request, RetryPolicyOptions policyOptions, CacheRequestOptions options, CancellationToken cancellationToken = default)
            where TEntity : class;

        /// <summary>
        /// Perform http request and attempt retries in case of failure and return the data from the cache
        /// </summary>
        /// <param name="request"><see cref="Request"/></param>
        /// <param name="policyOptions"><see cref="RetryPolicyOptions"/></param>
        /// <param name="options"><see cref="CacheRequestOptions"/></param>
        /// <param name="cancellationToken"></param>
        /// <typeparam name="TEntity"><see cref="class"/></typeparam>
        /// <returns>Instance of <see cref="Response{TEntity}"/></returns>
        Task<Response<TEntity>> ExecuteWithRetryAndCacheAsync<TEntity>(Action<Request> request, Action<RetryPolicyOptions> policyOptions, Action<CacheRequestOptions> options, CancellationToken cancellationToken = default)
            where TEntity : class;
    }
}
