/*
 * Received message pairing the typed body with its RabbitMQ basic properties.
 */
using RabbitMQ.Client;



namespace TerminalService.Sdk.RabbitMQ.Models
{
    public interface IMessage<T>
    {
        IBasicProperties Properties { get; }

        T Body { get; }
    }
}
