/*
 * Server calls for one terminal component: connect, attribute and config updates, and task status
 * reports, all cancellable.
 */
using System;

using System.Collections.Generic;

using System.Threading;

using System.Threading.Tasks;

using TerminalService.Sdk.Enums;

using TerminalService.Sdk.Models.Terminals;

namespace TerminalService.Sdk.Interfaces
{
    public interface ITerminalClient
    {
        Task<ConnectDTO> ConnectAsync(List<KeyValuePair<string, string>> attributes,
            CancellationToken cancellationToken = default);

        Task UpdateAttributesAsync(List<KeyValuePair<string, string>> attributes, CancellationToken cancellationToken = default);

        Task TryUpdateTaskAsync<TResult>(Guid taskId, TerminalTaskStatus terminalTaskStatus, TResult result, string filePath = null, CancellationToken cancellationToken = default) where TResult : class;
        /// <summary>
        /// Status-only report; TerminalClient forwards it to the generic overload with an empty
        /// object as the result and no file.
        /// </summary>
        Task TryUpdateTaskAsync(Guid taskId, TerminalTaskStatus terminalTaskStatus, CancellationToken cancellationToken = default);
        Task UpdateConfigAsync<TConfig>(TConfig config, CancellationToken cancellationToken = default) where TConfig : class;
    }
}
