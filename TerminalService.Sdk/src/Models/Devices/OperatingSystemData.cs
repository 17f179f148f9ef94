/*
 * Holds operating system properties whose names, as returned by GetAttrValueOrName, come from each
 * Win32ValueAttribute. The OperatingSystem property is the only one whose own name differs from
 * its attribute value.
 */
using TerminalService.Sdk.Attributes;

namespace TerminalService.Sdk.Models.Devices;

[Win32ValueAttribute("OperatingSystem")]
public class OperatingSystemData: BaseDeviceData
{
    /// <summary>
    /// GetAttrValueOrName returns "Caption" for this property, not "OperatingSystem".
    /// </summary>
    [Win32ValueAttribute("Caption")]
    public string OperatingSystem { get; set; }
    [Win32ValueAttribute("Organization")]
    public string Organization { get; set; }
    [Win32ValueAttribute("BuildNumber")]
    public string BuildNumber { get; set; }
    [Win32ValueAttribute("RegisteredUser")]
    public string RegisteredUser { get; set; }
    [Win32ValueAttribute("SerialNumber")]
    public string SerialNumber { get; set; }
    [Win32ValueAttribute("Version")]
    public string Version { get; set; }
}
