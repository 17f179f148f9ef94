using System;

namespace TerminalService.Sdk.Models
{
    /// <summary>
    /// Контекст устройства
    /// </summary>
    public class DeviceContext
    {
        /// <summary>
        /// Идентификатор устройства
        /// </summary>
        public Guid DeviceId { get; set; }
    }
}
