/*
 * Higher-level terminal API that exposes the underlying ITerminalClient and adds a message-queue
 * connection and subscriptions for configuration updates and created tasks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TerminalService.Sdk.Enums;
using TerminalService.Sdk.Models.Terminals;

namespace TerminalService.Sdk.Interfaces
{
    public interface ITerminalService
    {
        ITerminalClient Client { get; }

        Task UpdateAttributesAsync(List<KeyValuePair<string, string>> request, CancellationToken cancellationToken = default);

        Task TaskCompleteAsync<TResult>(Guid taskId, TerminalTaskStatus terminalTaskStatus, TResult result, string filePath = null,
            CancellationToken cancellationToken = default) where TResult : class;

        Task<ConnectDTO> ConnectAsync(CancellationToken cancellationToken = default);

        Task ConnectWithMqAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// The three configuration subscriptions differ in their delegates: a plain update
        /// callback, a getter paired with an update callback, and a getter paired with a
        /// new-configuration callback.
        /// </summary>
        void SubscribeUpdateConfiguration<TConfig>(Action<TConfig> update) where TConfig : class;
        void SubscribeUpdateConfiguration<TConfig>(Func<TConfig> getConfiguration, Action<TConfig> update) where TConfig : class;
        void SubscribeUpdateConfigurationValue<TConfig>(Func<TConfig> getConfiguration, Action<TConfig> newConfigurationCallback) where TConfig : class;

        Task UpdateConfigAsync<TConfig>(TConfig config, CancellationToken cancellationToken = default) where TConfig : class;

        /// <summary>
        /// Handlers receive a TerminalTask typed by TPayload and are registered under a method name
        /// given as a string.
        /// </summary>
        void SubscribeTaskCreated<TPayload>(string methodName, Action<TerminalTask<TPayload>> handler) where TPayload : class;
    }
}
