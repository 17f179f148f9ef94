/*
 * Holds a checked WMI class name for building queries. The implicit conversion from string lets
 * the named instances be written as string literals. It rejects null, empty or whitespace names
 * with ArgumentException before the constructor runs.
 */
using System;

namespace TerminalService.Sdk
{
    public class Win32Class
    {
        public static readonly Win32Class Processor = "Win32_Processor";
        public static readonly Win32Class SystemEnclosure = "Win32_SystemEnclosure";
        public static readonly Win32Class ComputerSystem = "Win32_ComputerSystem";
        public static readonly Win32Class OperatingSystem = "Win32_OperatingSystem";
        public static readonly Win32Class DiskDrive = "Win32_DiskDrive";
        public static readonly Win32Class Bios = "Win32_BIOS";
        public static readonly Win32Class Process = "Win32_Process";
        public string Value { get; }
        
        
        private Win32Class(string className)
        {
            if (string.IsNullOrWhiteSpace(className) is false)
            {
                Value = className;
                return;
            }
            
            // The constructor checks again and throws ArgumentNullException, so the rule holds for
            // any caller inside the class.
            throw new ArgumentNullException(nameof(className));
        }
        
        public static implicit operator Win32Class(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException($"incorrect value {value}", nameof(value));
            }
            return new Win32Class(value);
        }
    }
}
