using Clients.General.HttpClient.Interfaces;
using Clients.General.HttpClient.Models.Configurations;
using Newtonsoft.Json;
using Serilog;
using System;

namespace Clients.General.HttpClient
{
    internal class SerializeService : ISerializeService
    {
        private readonly ILogger _logger;
        private readonly JsonConvertOptions _jsonConvertOptions;
        public SerializeService(ILogger logger, JsonConvertOptions jsonConvertOptions)
        {
            _logger = logger;
            _jsonConvertOptions = jsonConvertOptions;
        }
        /// <summary>
        /// Deserialize the json text to an s object.
        /// </summary>
        /// <param name="json">Serialized json string</param>
        /// <exception cref="Exception">Failed to deserialize</exception>
        /// <returns>Deserialized <typeparamref name="TResult"/> object</returns>
        public TResult Deserialize<TResult>(string json)
        {
            TResult result;
            try
            {
                // Null, empty and whitespace input is rejected before parsing and reported as
                // ArgumentNullException.
                if (string.IsNullOrWhiteSpace(json))
                {
                    throw new ArgumentNullException(nameof(json), $"Deserialize string: [{json}] is error. return null value.");
                }
                result = JsonConvert.DeserializeObject<TResult>(json, new JsonSerializerSettings
                {
                    NullValueHandling = _jsonConvertOptions.NullValueHandling,
                    Formatting = _jsonConvertOptions.Formatting
                });
                // A body of the JSON literal null parses to null; this turns that into a failure
                // so callers never get null back.
                if (result is null)
                {
                    throw new InvalidOperationException();
                }
            }
            catch (Exception ex)
            {
                // Logged at Information level, then rethrown unchanged with its original stack.
                _logger?.Information(ex, "[{Service}] Failed to deserialize json. exception: {Exception}", nameof(SerializeService), ex.Message);
                throw;
            }
            return result;
        }

        /// <summary>
        /// Serialize the <paramref name="obj"/> to json string
        /// </summary>
        /// <param name="obj">Deserialized object</param>
        /// <exception cref="Exception">Failed to serialize</exception>
        /// <returns>Serialized json string</returns>
        public string Serialize<TResult>(TResult obj)
             where TResult : class
        {
            try
            {
                return JsonConvert.SerializeObject(obj, new JsonSerializerSettings
                {
                    NullValueHandling = _jsonConvertOptions.NullValueHandling,
                    Formatting = _jsonConvertOptions.Formatting
                });
            }
            catch (Exception ex)
            {
                _logger?.Information(ex, "[{Service}] Failed to serialize json. exception: {Exception}", nameof(SerializeService), ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Try deserialize the json text to a <typeparamref name="TResult"/> object. 
        /// </summary>
        /// <param name="json">Serialized json string</param>
        /// <returns>Deserialized <typeparamref name="TResult"/> object or default</returns>
        public TResult TryDeserialize<TResult>(string json)
        {
            try
            {
                // Unlike Deserialize, blank or null-literal input is not rejected here; the result
                // may be default.
                return JsonConvert.DeserializeObject<TResult>(json, new JsonSerializerSettings
                {
                    NullValueHandling = _jsonConvertOptions.NullValueHandling,
                    Formatting = _jsonConvertOptions.Formatting
                });
            }
            catch (Exception ex)
            {
                _logger?.Information(ex, "Failed to deserialize json. exception: {Exception}", ex.Message);
                // Any parse failure yields default: null for reference types, zero or false for
                // value types.
                return default;
            }
        }

        /// <summary>
        /// Try serialize the <paramref name="obj"/> to json string
        /// </summary>
        /// <param name="obj">Deserialized <typeparamref name="TResult"/> object</param>
        /// <returns>Serialized json string or <see cref="string.Empty"/></returns>
        public string TrySerialize<TResult>(TResult obj)
             where TResult : class
        {
            try
            {
                return JsonConvert.SerializeObject(obj, new JsonSerializerSettings
                {
                    NullValueHandling = _jsonConvertOptions.NullValueHandling,
                    Formatting = _jsonConvertOptions.Formatting
                });
            }
            catch (Exception ex)
            {
                _logger?.Information(ex, "Failed to serialize json. exception: {Exception}", ex.Message);
                // Failure yields an empty string rather than null, so callers can tell it apart
                // from a null result only by length.
                return string.Empty;
            }
        }
    }
}
