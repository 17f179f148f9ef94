using System;

namespace Clients.General.HttpClient.Models.Configurations
{
    /// <summary>
    /// Parameter setup for http request when using caching
    /// </summary>
    public class CacheRequestOptions
    {
        /// <summary>
        /// Cache key
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// Expiration time
        /// </summary>
        public TimeSpan? ExpirationTime { get; set; }
        /// <summary>
        /// Enabling the extension of the cache time after a cache lookup
        /// </summary>
        public bool IsSlide { get; set; }
        /// <summary>
        /// Fixed expiry point, separate from the relative ExpirationTime.
        /// </summary>
        public DateTimeOffset? AbsoluteExpirationTime { get; set; }
    }
}
