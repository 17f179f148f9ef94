using System;

namespace Clients.General.HttpClient.Interfaces
{
    /// <summary>
    /// Implementations log failures; the Try variants return a fallback instead of throwing.
    /// </summary>
    internal interface ISerializeService
    {
        /// <summary>
        /// Deserialize the json text to an s object.
        /// </summary>
        /// <param name="json">Serialized json string</param>
        /// <exception cref="Exception">Failed to deserialize</exception>
        /// <returns>Deserialized <typeparamref name="TResult"/> object</returns>
        TResult Deserialize<TResult>(string json);

        /// <summary>
        /// Serialize the <paramref name="obj"/> to json string
        /// </summary>
        /// <param name="obj">Deserialized object</param>
        /// <exception cref="Exception">Failed to serialize</exception>
        /// <returns>Serialized json string</returns>
        string Serialize<TResult>(TResult obj)
            where TResult : class;

        /// <summary>
        /// Try deserialize the json text to a <typeparamref name="TResult"/> object. 
        /// </summary>
        /// <param name="json">Serialized json string</param>
        /// <returns>Deserialized <typeparamref name="TResult"/> object or default</returns>
        TResult TryDeserialize<TResult>(string json);

        /// <summary>
        /// Try serialize the <paramref name="obj"/> to json string
        /// </summary>
        /// <param name="obj">Deserialized <typeparamref name="TResult"/> object</param>
        /// <returns>Serialized json string or <see cref="string.Empty"/></returns>
        string TrySerialize<TResult>(TResult obj)
             where TResult : class;
    }
}
