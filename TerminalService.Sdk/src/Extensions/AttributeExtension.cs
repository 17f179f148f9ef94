/*
 * Returns the name to use for a type or property: the Value of its Win32ValueAttribute when one is
 * applied, otherwise its own CLR name.
 */
using System;
using System.Reflection;
using TerminalService.Sdk.Attributes;

namespace TerminalService.Sdk.Extensions;

internal static class AttributeExtension
{
    public static string GetAttrValueOrName(this PropertyInfo property)
    {
        var attribute = property.GetCustomAttribute(typeof(Win32ValueAttribute));
        return attribute == null ? property.Name : ((Win32ValueAttribute)attribute).Value;
    }
    
    public static string GetAttrValueOrName(this Type type)
    {
        // A null type yields an empty string instead of throwing.
        if (type == null)
        {
            return string.Empty;
        }
        var attribute = type.GetCustomAttribute(typeof(Win32ValueAttribute));
        return attribute == null ? type.Name : ((Win32ValueAttribute)attribute).Value;
    }
}
