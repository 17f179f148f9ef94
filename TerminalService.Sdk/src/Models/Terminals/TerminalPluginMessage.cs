/*
 * Message envelope types. TerminalMqMessage carries only the method name, and TerminalMessage adds
 * a typed payload under "data", limited to reference types.
 */
using Newtonsoft.Json;
using TerminalService.Sdk.Enums;

namespace TerminalService.Sdk.Models.Terminals;

public class TerminalMqMessage
{
    /// <summary>
    /// Метод
    /// </summary>
    [JsonProperty("method")]
    public string Method { set; get; }
}

public class TerminalMessage<TData> : TerminalMqMessage
    where TData: class
{
    /// <summary>
    /// Полезная нагрузка
    /// </summary>
    [JsonProperty("data")]
    public TData Data { set; get; }
}
