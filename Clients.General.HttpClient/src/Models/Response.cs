/*
 * Result of a call: the deserialized body, headers, success flag, timing and any captured
 * exception. EnsureSuccessStatusCode throws only when a failure carries an exception, so a failure
 * without one passes silently.
 */
using System;
using System.Collections.Generic;

namespace Clients.General.HttpClient.Models
{
    public class Response<TEntity>
        where TEntity : class
    {
        public TEntity Body { get; set; }
        public IDictionary<string, object> Headers { get; set; }
        public bool IsSuccess { get; set; }
        public Exception Exception { get; set; }
        public TimeSpan? ExecuteTime { get; set; }

        public void EnsureSuccessStatusCode()
        {
            if (!IsSuccess && Exception is not null)
            {
                throw Exception;
            }
        }
    }
}
