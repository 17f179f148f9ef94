using System;
using Newtonsoft.Json;
using TerminalService.Sdk.Enums;

namespace TerminalService.Sdk.Models.Terminals
{
    public class TerminalTask
    {
        /// <summary>
        /// Идентификатор задачи
        /// </summary>
        [JsonProperty("id")]
        public Guid Id { get; set; }

        /// <summary>
        /// Время создания
        /// </summary>
        [JsonProperty("created_at")]
        public DateTimeOffset CreatedAt { get; set; }

        /// <summary>
        /// Относительное время жизни в секундах
        /// </summary>
        [JsonProperty("relative_expiration")]
        public int RelativeExpiration { get; set; } = (int)TimeSpan.FromHours(1).TotalSeconds;

        /// <summary>
        /// Метод
        /// </summary>
        [JsonProperty("method")]
        public string Method { get; set; } = string.Empty;

        /// <summary>
        /// Статус выполнения
        /// </summary>
        [JsonProperty("status")]
        public TerminalTaskStatus Status { get; set; } = TerminalTaskStatus.Success;
    }

    /// <summary>
    /// Adds the typed payload under "payload"; the base fields keep their JSON names.
    /// </summary>
    public class TerminalTask<TPayload> : TerminalTask where TPayload : class
    {
        /// <summary>
        /// Полезная нагрузка
        /// </summary>
        [JsonProperty("payload")]
        public TPayload Payload { get; set; }
    }
}
