/*
 * Client settings: a base address (empty by default) and a 60-second timeout.
 */
using System;

namespace Clients.General.HttpClient.Models.Configurations
{
    public class HttpClientOptions
    {
        public string BaseUrl { get; set; } = string.Empty;
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(60);
    }
}
