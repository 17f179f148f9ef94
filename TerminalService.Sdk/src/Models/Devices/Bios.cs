/*
 * Holds BIOS properties as strings. The class attribute makes GetAttrValueOrName return "BIOS" for
 * this type.
 */
using TerminalService.Sdk.Attributes;

namespace TerminalService.Sdk.Models.Devices;

[Win32ValueAttribute("BIOS")]
public class Bios: BaseDeviceData
{
    public string SMBIOSBIOSVersion { get; set; }
    public string Manufacturer { get; set; }
    public string Name { get; set; }
    public string SerialNumber { get; set; }
    public string Version { get; set; }
}
