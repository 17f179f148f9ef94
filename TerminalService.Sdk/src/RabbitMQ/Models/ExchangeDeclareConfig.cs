/*
 * Immutable exchange declaration settings. Only the name is required; the defaults give a durable
 * topic exchange that is not auto-deleted.
 */
using TerminalService.Sdk.RabbitMQ.Enums;

namespace TerminalService.Sdk.RabbitMQ.Models;

public class ExchangeDeclareConfig
{
    public ExchangeDeclareConfig(string name, ExchangeType type = ExchangeType.topic, bool asDurable = true, bool asAutoDelete = false)
    {
        Name = name;
        Type = type;
        AsDurable = asDurable;
        AsAutoDelete = asAutoDelete;
    }
    public string Name { get; }
    
    public ExchangeType Type { get; }
 
    public bool AsAutoDelete { get; }
    
    public bool AsDurable { get; }
}
