/*
 * RabbitMQ exchange kinds; each EnumMember value equals the lowercase member name, e.g. topic maps
 * to "topic".
 */
using System.Runtime.Serialization;



namespace TerminalService.Sdk.RabbitMQ.Enums
{
    public enum ExchangeType
    {
        [EnumMember(Value = "topic")]
        topic,

        [EnumMember(Value = "fanout")]
        fanout,

        [EnumMember(Value = "direct")]
        direct,

        [EnumMember(Value = "headers")]
        headers
    }
}
