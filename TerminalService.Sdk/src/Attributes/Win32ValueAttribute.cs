/*
 * Attribute that attaches one fixed string, read back through Value, to its target.
 */
using System;



namespace TerminalService.Sdk.Attributes
{
    public class Win32ValueAttribute : Attribute
    {
        public Win32ValueAttribute(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }
}
