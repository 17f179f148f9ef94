/*
 * Publish target settings: a queue name, an optional exchange declaration and a routing key, all
 * set after the parameterless constructor.
 */
using RabbitMQ.Client;

namespace TerminalService.Sdk.RabbitMQ.Models
{
    public class PublishProperty
    {
        public PublishProperty()
        {
        }
        
        public string Queue { set; get; }
        
        /// <summary>
        /// Обмен
        /// </summary>
        public ExchangeDeclareConfig Exchange { get; set; }
        
        /// <summary>
        /// Ключ маршрута
        /// </summary>
        public string RouteKey { set; get; }
    }
}
