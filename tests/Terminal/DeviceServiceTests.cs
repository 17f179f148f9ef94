/*
 * Reads device data for this machine through the IDeviceService of a TerminalHost container. It
 * checks that every DeviceInformation part is filled, that the typed getter agrees with it, that
 * the MAC address has the expected form, and that the device GUID stays the same across calls.
 * Connecting with default attributes sends Win32-keyed values, which are read back from the
 * server's terminal record.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Newtonsoft.Json.Linq;
using TerminalService.Sdk.Interfaces;
using TerminalService.Sdk.Models.Devices;
using Xunit;

namespace Tests.Terminal
{
    public class DeviceServiceTests
    {
        [Fact]
        public void DeviceInformationIsReadFromThisMachine()
        {
            using var host = new TerminalHost();
            var devices = host.Container.Resolve<IDeviceService>();

            var information = devices.GetAllDeviceInformation();
            // Reflection covers every property, so any part left unfilled fails the test.
            Assert.All(typeof(DeviceInformation).GetProperties(), property => Assert.NotNull(property.GetValue(information)));
            Assert.Equal(Environment.MachineName, information.ComputerSystem.Name);
            Assert.True(ulong.Parse(information.ComputerSystem.TotalPhysicalMemory) > 0);
            Assert.False(string.IsNullOrEmpty(information.OperatingSystem.OperatingSystem));
            Assert.StartsWith("CPU", information.Processor.DeviceID);
            Assert.True(ulong.Parse(information.DiskDrive.Size) > 0);
            Assert.Equal(information.OperatingSystem.Version, devices.GetDeviceInformation<OperatingSystemData>().Version);
            // Asking for the base data type gives null rather than any part.
            Assert.Null(devices.GetDeviceInformation<BaseDeviceData>());

            Assert.True(devices.CheckAccessToProcess());
            // The form is uppercase hex pairs joined by colons, such as "0A:1B:2C:3D:4E:5F".
            Assert.Matches("^([0-9A-F]{2}:)*[0-9A-F]{2}$", devices.TryGetMacAddress());
            var deviceGuid = devices.TryGetDeviceGuid();
            Assert.NotEqual(Guid.Empty, deviceGuid);
            // A second call returns the same GUID.
            Assert.Equal(deviceGuid, devices.TryGetDeviceGuid());
        }

        [Fact]
        public async Task ConnectAttributesCarryTheWin32Keys()
        {
            using var host = new TerminalHost(conf => conf.UseDefaultAttributes = true);
            await host.Service.ConnectAsync();
            // The terminal record is fetched back from the server through TerminalHost.Terminal().
            var attributes = (JObject)(await host.Terminal())["attributes"];
            Assert.Equal(Environment.MachineName, (string)attributes["Win32.ComputerSystem.Name"]);
            Assert.Contains(attributes.Properties(), a => a.Name.StartsWith("Win32.OperatingSystem.Caption"));
            Assert.Contains(attributes.Properties(), a => a.Name.StartsWith("Win32.DiskDrive."));
        }
    }
}
