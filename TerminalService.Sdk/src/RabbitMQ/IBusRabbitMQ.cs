/*
 * Exposes a RabbitMQ.Client channel as IModel together with a connection flag.
 */
using RabbitMQ.Client;



namespace TerminalService.Sdk.RabbitMQ
{
    public interface IBusRabbitMQ
    {
        bool IsConnected { get; }

        IModel Client { get; }
    }
}
