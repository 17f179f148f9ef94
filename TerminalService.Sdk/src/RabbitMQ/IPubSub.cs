/*
 * Publish and subscribe contract in which callers configure each operation through an Action that
 * fills a PublishProperty or SubscribeProperty. Publishes take optional headers, and subscribers
 * get the body with its IBasicProperties through IMessage.
 */
using System;

using System.Collections.Generic;

using System.Threading;

using System.Threading.Tasks;

using RabbitMQ.Client;

using TerminalService.Sdk.RabbitMQ.Models;

namespace TerminalService.Sdk.RabbitMQ
{
    public interface IPubSub
    {
        void Publish<T>(
            Action<PublishProperty> property,
            T message,
            IDictionary<string, object> headers = null
        );

        Task PublishAsync<T>(
            Action<PublishProperty> property,
            T message,
            IDictionary<string, object> headers = null,
            CancellationToken token = default);

        void Subscribe<T>(
            Action<SubscribeProperty> property,
            Action<IMessage<T>> onMessage);
    }
}
