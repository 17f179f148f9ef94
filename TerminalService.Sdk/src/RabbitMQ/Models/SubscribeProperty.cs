/*
 * Subscription settings: the queue name, an exchange declaration and a routing key. It also holds
 * Exclusive and AutoDelete flags, both false unless set.
 */
using RabbitMQ.Client;

namespace TerminalService.Sdk.RabbitMQ.Models
{
    public class SubscribeProperty
    {
        public SubscribeProperty()
        {
        }
        
        public string Queue { set; get; }
        
        public ExchangeDeclareConfig Exchange { set; get; }
        
        /// <summary>
        /// Ключ маршрута
        /// </summary>
        public string RouteKey { set; get; }
        
        /// <summary>
        /// Исключительный
        /// </summary>
        public bool Exclusive { set; get; }
        
        /// <summary>
        /// Автоудаление
        /// </summary>
        public bool AutoDelete { set; get; }
    }
}
