/*
 * Converts typed values to byte arrays and back for messages.
 */
using System;



namespace TerminalService.Sdk.RabbitMQ
{
    public interface ISerializerService
    {
        T Deserialize<T>(Byte[] data);

        Byte[] Serialize<T>(T data);
    }
}
