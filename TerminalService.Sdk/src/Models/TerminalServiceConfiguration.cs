/*
 * Settings that the AddTerminalService delegate fills in before TerminalServiceModule receives
 * them.
 */
using System;
using System.Collections.Generic;
using TerminalService.Sdk.Interfaces;

namespace TerminalService.Sdk.Models
{
    public class TerminalServiceConfiguration : ITerminalServiceConfiguration
    {
        /// <summary>
        /// Server is preset to a default value, which is used when the delegate does not set it.
        /// </summary>
        public string Server { set; get; } = "http://203.0.113.10:5341";
        
        public bool UseDefaultAttributes { set; get; }
        
        /// <summary>
        /// DeviceGuid starts as Guid.Empty and ComponentKey as an empty string, so neither is null
        /// when left unset.
        /// </summary>
        public Guid DeviceGuid { set; get; } = Guid.Empty;
        
        public string ComponentKey { set; get; } = String.Empty;
        
        /// <summary>
        /// Дополнительные атрибуты
        /// </summary>
        public Dictionary<string, object> Attributes { set; get; } = new Dictionary<string, object>();
    }
}
