using System;

namespace Clients.General.HttpClient.Models.Configurations
{
    /// <summary>
    /// Parameter setup for http request when using retry
    /// </summary>
    public class RetryPolicyOptions
    {
        /// <summary>
        /// Time interval
        /// </summary>
        public TimeSpan? Interval { get; set; }
        /// <summary>
        /// The number of retry attempts
        /// </summary>
        public int? CountRetry { get; set; }
    }
}
