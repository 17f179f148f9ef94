/*
 * Empty base type shared by the device data classes; it adds no members.
 */
namespace TerminalService.Sdk.Models.Devices;

public class BaseDeviceData
{
            
}
