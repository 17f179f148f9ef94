/*
 * Pairs a broker message's basic properties with its typed body; both are fixed at construction.
 */
using RabbitMQ.Client;

namespace TerminalService.Sdk.RabbitMQ.Models
{
    public class Message<T>: IMessage<T>
    {
        public Message(IBasicProperties properties, T body)
        {
            Properties = properties;
            Body = body;
        }

        public IBasicProperties Properties { get; }

        public T Body { get; }
    }
}
