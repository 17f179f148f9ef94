/*
 * Reads device information, checks process access, and tries to get a MAC address and a device
 * GUID.
 */
using System;



using TerminalService.Sdk.Models.Devices;



namespace TerminalService.Sdk.Interfaces
{
    public interface IDeviceService
    {
        DeviceInformation GetAllDeviceInformation();
        TEntity GetDeviceInformation<TEntity>() where TEntity : BaseDeviceData;

        bool CheckAccessToProcess();

        string TryGetMacAddress();

        Guid TryGetDeviceGuid();
    }
}
