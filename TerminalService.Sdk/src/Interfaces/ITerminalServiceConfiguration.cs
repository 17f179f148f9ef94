/*
 * Settings TerminalClient reads: Server prefixes every URL, while DeviceGuid and ComponentKey
 * select the terminal and component in paths and cache keys.
 */
using System;

using System.Collections.Generic;

namespace TerminalService.Sdk.Interfaces
{
    public interface ITerminalServiceConfiguration
    {
        string Server { get; set; }

        Guid DeviceGuid { get; set; }

        string ComponentKey { get; set; }

        Dictionary<string, object> Attributes { get; set; }

        bool UseDefaultAttributes { get; set; }
    }
}
