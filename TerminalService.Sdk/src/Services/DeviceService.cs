/*
 * Reads hardware and operating system details through WMI into device model objects, reports the
 * first active network adapter's MAC address, and keeps a per-machine id on disk. _deviceData maps
 * each model type to its WMI class. Both public read methods look the type up there and pass it to
 * GetData, which queries the class, takes the first instance and copies its values by reflection.
 * Failures are logged and give null, false or Guid.Empty, except in TryGetMacAddress, which
 * throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using Serilog;
using TerminalService.Sdk.Extensions;
using TerminalService.Sdk.Interfaces;
using TerminalService.Sdk.Models.Devices;

namespace TerminalService.Sdk.Services
{
    public class DeviceService : IDeviceService
    {
        private readonly ILogger _logger;
        private readonly IFileSystemService _fileSystemService;
        private string DataStoragePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VersionControl", "data");
        private string ContextFile => Path.Combine(DataStoragePath, "context");

        /// <summary>
        /// Only model types listed here can be filled. A DeviceInformation property whose type is
        /// missing is left unset, and such a TEntity gives default. A new model needs an entry here
        /// and a matching Win32Class.
        /// </summary>
        private readonly Dictionary<Type, Win32Class> _deviceData = new()
        {
            {typeof(Processor), Win32Class.Processor},
            {typeof(Bios), Win32Class.Bios},
            {typeof(ComputerSystem), Win32Class.ComputerSystem},
            {typeof(DiskDrive), Win32Class.DiskDrive},
            {typeof(OperatingSystemData), Win32Class.OperatingSystem},
            {typeof(SystemEnclosure), Win32Class.SystemEnclosure}
        };


        public DeviceService(ILogger logger, IFileSystemService fileSystemService)
        {
            _logger = logger;
            _fileSystemService = fileSystemService;
        }
        
        public DeviceInformation GetAllDeviceInformation()
        {
            var deviceInformation = new DeviceInformation();
            // Each property is filled on its own, so a failing query is logged and leaves only
            // that property null while the rest are still read.
            deviceInformation.GetType().GetProperties().ToList().ForEach(property =>
            {
                try
                {
                    if (_deviceData.TryGetValue(property.PropertyType, out var win32Class) is false) return;

                    var entity = GetData(property.PropertyType, win32Class);
                    property.SetValue(deviceInformation, entity);
                }
                catch (Exception e)
                {
                    _logger?.Error(e, e.Message);
                }
            });
            
            return deviceInformation;
        }

        public TEntity GetDeviceInformation<TEntity>() where TEntity : BaseDeviceData
        {
            try
            {
                if (_deviceData.TryGetValue(typeof(TEntity), out var win32Class) is false) return default;
                return (TEntity)GetData(typeof(TEntity), win32Class);
            }
            catch (Exception e)
            {
                _logger?.Error(e, e.Message);
                return default;
            }
        }

        public bool CheckAccessToProcess()
        {
            try
            {
                using var managementClass = new ManagementClass(Win32Class.Process.Value);
                // Count enumerates the instances, so a failing query throws here and ends as
                // false. True means at least one process was returned.
                using var objectCollection = managementClass.GetInstances() ??
                                             throw new NullReferenceException(
                                                 $"Management object from class [{Win32Class.Process.Value}] not found");
                return objectCollection.Count > 0;
            }
            catch (Exception e)
            {
                _logger?.Error(e, e.Message);
                return false;
            }
        }

        public string TryGetMacAddress()
        {
            // Takes the first interface, in the order the system lists them, that is up and not
            // loopback, and throws when there is none. Each address byte becomes two upper-case
            // hex digits, so bytes 0x00, 0x1A, 0xFF give "00:1A:FF".
            var correctedMacAddress = (NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(nic => nic.OperationalStatus == OperationalStatus.Up && !(nic.NetworkInterfaceType == NetworkInterfaceType.Loopback))
                                       ?? throw new NullReferenceException("Network Interface with status 'UP' not found"))
                .GetPhysicalAddress().GetAddressBytes().Select(entity => entity.ToString("X2")).ToArray();
            
            return string.Join(":",  correctedMacAddress);
        }

        public Guid TryGetDeviceGuid()
        {
            try
            {
                // The id is kept as the guid's 16 raw bytes, so later calls return the same value.
                // A shorter file makes the Guid constructor throw, which ends in Guid.Empty.
                if (_fileSystemService.FileExists(ContextFile))
                {
                    return new Guid(_fileSystemService.ReadByteArray(ContextFile, 16));
                }

                var guid = Guid.NewGuid();
                // The folder must exist before WriteFile opens the file with FileMode.Create,
                // which fails in a missing folder.
                DirectoryHelper.TryCreateDirectoryWithFullAccess(DataStoragePath, _logger);
                _fileSystemService.WriteFile(ContextFile, guid.ToByteArray());
                return guid;
            }
            catch (Exception e)
            {
                _logger.Error(e, "[DeviceService]: {Message}", e.Message);
                return Guid.Empty;
            }
        }

        private ObjectQuery CreateObjectQuery(Win32Class className)
        {
            return new ObjectQuery($"SELECT * FROM {className.Value}");
        }

        private object GetData(Type type, Win32Class device)
        {
            var childEntity = Activator.CreateInstance(type);
            using var managementObjectSearcher = new ManagementObjectSearcher(CreateObjectQuery(device));
            // Only the first returned instance is read, so with several disks or processors just
            // one is used.
            using var managementObject = managementObjectSearcher.Get().OfType<ManagementObject>().FirstOrDefault();

            if (managementObject == null) throw new NullReferenceException($"Management object from class [{device}] not found");

            childEntity.GetType().GetProperties().ToList().ForEach(property =>
            {
                var searchedProperty = property.GetAttrValueOrName();

                try
                {
                    var attrValue = managementObject[searchedProperty];
                    // A missing value leaves the property at its default. Otherwise
                    // Convert.ChangeType turns the value into the property type, so a UInt32 4
                    // becomes an int 4. A field that fails to read or convert is logged and
                    // skipped.
                    if(attrValue == null) return;
                    
                    property.SetValue(childEntity, Convert.ChangeType(attrValue, property.PropertyType));
                }
                catch (Exception e)
                {
                    _logger?.Error(e, "Getting value to property with name {0}  threw an exception: {1}", searchedProperty, e.Message);
                }
            });
            
            return childEntity;
        }
    }
}
